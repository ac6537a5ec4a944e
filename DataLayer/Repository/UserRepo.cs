/*
 * Repository holding only the shared context and user lookup.
 */
using EzPrms.Models.PrmsPrmsDbContext;

namespace DataLayer.Repository.UserRepo
{
    public class UserRepository : RepositoryBase, IUserRepository
    {
        public UserRepository(PrmsDbContext context) : base(context)
        {
        }
    }
}

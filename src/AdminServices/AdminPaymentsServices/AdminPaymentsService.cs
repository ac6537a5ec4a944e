/*
 * Returns the admin payments listing by forwarding paging and the optional filters unchanged to
 * the payments repository. The name, email, package and date-range filters are nullable, and this
 * layer treats them all alike.
 */
using DataLayer.Repository.AdminRepo.AdminPaymentsRepo;
using DataLayer.Utils;

namespace BusinessLayer.Services.AdminServices.AdminPaymentsServices
{
    public class AdminPaymentsService : IAdminPaymentsService
    {
        private readonly IAdminPaymentsRepository _adminPaymentsRepository;
        public AdminPaymentsService(IAdminPaymentsRepository adminPaymentsRepository)
        {
            _adminPaymentsRepository = adminPaymentsRepository;
        }

        public async Task<ResponseType> ViewAllPayments(int pageNo, int pageSize, string? name, string? email, string? package, DateTime? startDate, DateTime? endDate)
        {
            return await _adminPaymentsRepository.ViewAllPayments(pageNo, pageSize, name, email, package, startDate, endDate);
        }
    }
}

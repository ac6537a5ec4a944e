/*
 * Holds an injected user repository and defines no operations of its own.
 */
using DataLayer.Repository.UserRepo;

namespace BusinessLayer.Services.UserServices;

public class UserService : IUserService
{
    private readonly IUserRepository _userRepo;
    public UserService(IUserRepository userRepo)
    {
        _userRepo = userRepo;
    }
}

/*
 * Sets out admin login, the current-user lookup and the two-step password reset, each returning a
 * ResponseType.
 */
using DataLayer.Dtos.AdminDtos.AuthDto;
using DataLayer.Dtos.UserDto;
using DataLayer.Utils;

namespace BusinessLayer.Services.AdminServices.AdminAuthServices
{
    public interface IAdminAuthService
    {
        public Task<ResponseType> Login(AdminLoginDto adminLoginDto);
        public Task<ResponseType> Me(Guid userId);
        public Task<ResponseType> ResetPassword(string email);
        public Task<ResponseType> VerifyResetPasswordOtp(ResetPasswordDto resetPasswordDto);

    }
}

/*
 * Sets out user registration, login, password reset with code verification, account verification,
 * the current-user lookup, and resending emails.
 */
using EzPrms.Models;
using DataLayer.Dtos.UserDto;
using DataLayer.Utils;

namespace BusinessLayer.Services.AuthServices
{
    public interface IAuthservice
    {
        public Task<ResponseType> RegisterUser(User user);
        public Task<ResponseType> Login(LoginUserDto loginUserDto);
        public Task<ResponseType> ResetPassword(string email);
        public Task<ResponseType> VerifyResetPasswordOtp(ResetPasswordDto resetPasswordDto);
        public Task<ResponseType> VerifyAccount(Guid userId);
        public Task<ResponseType> Me(Guid userId);
        public Task<ResponseType> ResendEmail(ResendEmailDto resendEmailDto);
    }
}

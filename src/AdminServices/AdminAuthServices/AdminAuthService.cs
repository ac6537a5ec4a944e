/*
 * Runs admin sign-in and password reset on top of the admin auth repository, which stores users
 * and one-time codes. Login passes through ordered gates: the repository lookup, the account
 * status, the password hash check, then an optional second step with a one-time code. A JWT is
 * built from the user once the password matches. Password reset sends a freshly generated
 * five-digit code through the repository, and the new password is hashed here before the
 * repository receives it.
 */
using System.Security.Cryptography;
using DataLayer.Dtos.AdminDtos.AuthDto;
using DataLayer.Repository.AdminRepo.AdminAuthRepo;
using DataLayer.Utils;
using BusinessLayer.Services.AuthServices;
using DataLayer.Dtos.UserDto;
using EzPrms.Models;
using DataLayer.Utils.TokenClaims;

namespace BusinessLayer.Services.AdminServices.AdminAuthServices
{
    public class AdminAuthService : IAdminAuthService
    {
        private readonly IAdminAuthRepository _adminAuthRepository;
        private readonly IJwtToken _jwtToken;
        public AdminAuthService(IAdminAuthRepository adminAuthRepository, IJwtToken jwttoken)
        {
            _adminAuthRepository = adminAuthRepository;
            _jwtToken = jwttoken;
        }

        /// <summary>
        /// The order of checks sets which status the caller sees: a failed repository lookup is
        /// returned unchanged, then 409 for a non-verified account, then 403 for a wrong password.
        /// Because status is checked first, an unverified account gets 409 even when its password
        /// is wrong. Only the 200 responses carry the token.
        /// </summary>
        public async Task<ResponseType> Login(AdminLoginDto adminLoginDto)
        {
            var loginResult = await _adminAuthRepository.Login(adminLoginDto);
            if (loginResult.StatusCode != 200)
            {
                return loginResult;
            }

            // extract user from the login result
            var user = (User)loginResult.Data;

            if (user.Status != EzPrms.Configurations.UserStatuses.Verified)
            {
                return new ResponseType
                {
                    StatusCode = 409,
                    Title = "Account inactive! Please activate your account"
                };
            }

            if (!PasswordConfigurations.Verify(adminLoginDto.Password, user.Password))
            {
                return new ResponseType
                {
                    StatusCode = 403,
                    Title = "Either the username or password you are trying to log in with are incorrect."
                };
            }

            // The token is built before the two-factor branches, but the 201 branch drops it, so
            // the first step of two-factor login hands out no token.
            var token = _jwtToken.GenerateToken(user);

            // With neither email nor phone authentication enabled on the user, the password alone
            // is enough.
            if (user is { IsEmailAuth: false, IsPhoneAuth: false })
            {
                return new ResponseType
                {
                    StatusCode = 200,
                    Title = "Logged in successfully",
                    Data = new { token }
                };
            }
            // Two-factor login takes two calls. With Is2Fa false, a code is generated and stored
            // or sent by the repository, and 201 is returned. The client then repeats the login
            // with Is2Fa true and the code in OtpCode.
            if (!adminLoginDto.Is2Fa)
            {
                await _adminAuthRepository.GenerateOtp(user, GenerateOtp());
                return new ResponseType
                {
                    StatusCode = 201,
                    Title = "Otp code has been sent to your register email/phone number."
                };
            }


            // validate OTP
            var otpValidation = await _adminAuthRepository.validateOtp(user, adminLoginDto.OtpCode);
            // Any non-200 result from the validation becomes 403 and keeps the repository's title
            // as the message.
            if (otpValidation.StatusCode == 200)
            {
                return new ResponseType { StatusCode = 200, Title = "Otp verified and logged in successfully", Data = new { token } };
            }
            return new ResponseType
            {
                StatusCode = 403,
                Title = otpValidation.Title
            };
        }
        public async Task<ResponseType> Me(Guid userId)
        {
            return await _adminAuthRepository.Me(userId);
        }
        public async Task<ResponseType> ResetPassword(string email)
        {
            return await _adminAuthRepository.ResetPassword(email, GenerateOtp());
        }

        public async Task<ResponseType> VerifyResetPasswordOtp(ResetPasswordDto resetPasswordDto)
        {
            // The DTO is changed in place, so the repository only ever receives the hash, never
            // the plain password.
            resetPasswordDto.Password = PasswordConfigurations.Hash(resetPasswordDto.Password);
            return await _adminAuthRepository.VerifyResetPasswordOtp(resetPasswordDto);
        }

        /// <summary>
        /// The upper bound of GetInt32 is exclusive, so the code runs from 10000 to 99999 and
        /// always has five digits.
        /// </summary>
        private int GenerateOtp()
        {
            return RandomNumberGenerator.GetInt32(10000, 100000);
        }
    }
}

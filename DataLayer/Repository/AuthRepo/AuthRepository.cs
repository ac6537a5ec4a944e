/*
 * Handles sign-up, email verification, login lookup, one-time login codes, password reset and the
 * signed-in user's details, for users and admins alike. Both sides share private helpers that take
 * an isAdmin flag, and the flag a call gets depends on which interface the caller holds. Storing
 * and sending codes goes through a OneTimeCodes instance built on the same context, so codes are
 * saved together with this repository's own changes.
 */
using DataLayer.Dtos.AdminDtos.AuthDto;
using DataLayer.Dtos.UserDto;
using DataLayer.EmailConfigurations;
using DataLayer.EmailTemplatesHTML;
using DataLayer.Repository.AdminRepo.AdminAuthRepo;
using DataLayer.Utils;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.AuthRepo
{
    // Users and admins log in through the same class; where the two differ (which accounts may
    // log in or reset a password) the admin side is an explicit implementation of IAdminAuthRepository.
    public class AuthRepository : RepositoryBase, IAuthRepository, IAdminAuthRepository
    {
        private readonly IEmailServices _emailServices;
        /// <summary>
        /// Built here from the same context and services rather than injected.
        /// </summary>
        private readonly OneTimeCodes _codes;

        public AuthRepository(PrmsDbContext context, IEmailServices emailServices, ISmsService smsService) : base(context)
        {
            _emailServices = emailServices;
            _codes = new OneTimeCodes(context, emailServices, smsService);
        }

        public async Task<ResponseType> RegisterUser(User user)
        {
            // A duplicate email across any account gives 409 before anything is saved.
            if (await _context.Users.AnyAsync(u => u.Email == user.Email))
            {
                return new ResponseType
                {
                    StatusCode = 409,
                    Title = "Email already exists."
                };
            }

            // The status is forced to Unverified whatever the caller set; VerifyAccount later
            // changes it to Verified.
            user.Status = UserStatuses.Unverified;
            _context.Users.Add(user);
            await _context.SaveChangesAsync();

            // The user is already saved, so registration reports success even when the
            // verification email fails.
            await SendVerificationEmail(user);
            return new ResponseType
            {
                StatusCode = 200,
                Title = "User registered successfully. Please check your email to verify your account.",
                Data = new { userId = user.Id }
            };
        }

        public async Task<ResponseType> Login(LoginUserDto loginUserDto)
        {
            // Looks up by email among non-admins only. No password is compared here, and the whole
            // User entity is returned as Data.
            return await FindAccount(loginUserDto.Email, false);
        }

        async Task<ResponseType> IAdminAuthRepository.Login(AdminLoginDto adminLoginDto)
        {
            // Reached only through IAdminAuthRepository, and looks only among admins.
            return await FindAccount(adminLoginDto.Email, true);
        }

        // Stores a login code and sends it the ways the user's two-factor settings ask for.
        public async Task<ResponseType> GenerateOtp(User user, int otp)
        {
            // Only the id of the given user is used. The stored account supplies the email, the
            // phone and the two-factor settings.
            var stored = await GetUserAsync(user.Id);
            if (stored is null)
            {
                return new ResponseType { StatusCode = 404, Title = "User not found." };
            }
            // The channels follow IsEmailAuth and IsPhoneAuth. With both off, the code is stored
            // but nothing is sent, and Send still returns 200.
            return await _codes.Send(stored, otp, "Your login code.", stored.IsEmailAuth, stored.IsPhoneAuth);
        }

        public async Task<ResponseType> validateOtp(User user, int otp)
        {
            var stored = await GetUserAsync(user.Id);
            if (stored is null)
            {
                return new ResponseType { StatusCode = 404, Title = "User not found." };
            }
            // The code is checked against the stored account, not the object passed in, and is
            // cleared once accepted.
            return await _codes.Accept(stored, otp);
        }

        public async Task<ResponseType> ResetPassword(string email, int otp)
        {
            return await SendResetCode(email, otp, false);
        }

        async Task<ResponseType> IAdminAuthRepository.ResetPassword(string email, int otp)
        {
            return await SendResetCode(email, otp, true);
        }

        public async Task<ResponseType> VerifyResetPasswordOtp(ResetPasswordDto resetPasswordDto)
        {
            return await ResetWithCode(resetPasswordDto, false);
        }

        async Task<ResponseType> IAdminAuthRepository.VerifyResetPasswordOtp(ResetPasswordDto resetPasswordDto)
        {
            return await ResetWithCode(resetPasswordDto, true);
        }

        public async Task<ResponseType> ResendEmail(ResendEmailDto resendEmailDto)
        {
            // Only non-admin accounts can ask for another verification email.
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Email == resendEmailDto.Email && !u.IsAdmin);
            if (user is null)
            {
                return new ResponseType { StatusCode = 404, Title = "User not found." };
            }
            // Any status other than Unverified gets 409, so only unverified accounts are sent
            // mail.
            if (user.Status != UserStatuses.Unverified)
            {
                return new ResponseType { StatusCode = 409, Title = "Account already verified." };
            }

            // Unlike RegisterUser, a failed send is reported here, as 500.
            if (!await SendVerificationEmail(user))
            {
                return new ResponseType { StatusCode = 500, Title = "Verification email could not be sent." };
            }
            return new ResponseType { StatusCode = 200, Title = "Verification email sent." };
        }

        public async Task<ResponseType> VerifyAccount(Guid userId)
        {
            // Found by id alone, and the account is set Verified whatever its current status.
            var user = await GetUserAsync(userId);
            if (user is null)
            {
                return new ResponseType { StatusCode = 404, Title = "User not found." };
            }

            user.Status = UserStatuses.Verified;
            await _context.SaveChangesAsync();
            return new ResponseType { StatusCode = 200, Title = "Account verified successfully." };
        }

        // The signed-in user's details, without the password, with role and permissions.
        public async Task<ResponseType> Me(Guid userId)
        {
            // A read-only lookup, so tracking is turned off. The includes load the role, its
            // permissions and each permission's app service.
            var user = await _context.Users
                .AsNoTracking()
                .Include(u => u.Role).ThenInclude(r => r.Permissions).ThenInclude(p => p.AppService)
                .FirstOrDefaultAsync(u => u.Id == userId);
            if (user is null)
            {
                return new ResponseType { StatusCode = 404, Title = "User not found." };
            }

            // The reply is built field by field, so Password, OtpCode and OtpExpiry never leave
            // here. A user with no role gets a null Role, and a permission with no app service
            // gets a null AppServiceName.
            return new ResponseType
            {
                StatusCode = 200,
                Title = "User details found.",
                Data = new
                {
                    user.Id,
                    user.FirstName,
                    user.LastName,
                    user.Email,
                    user.Phone,
                    user.FirmName,
                    user.Country,
                    user.Status,
                    user.StaffStatus,
                    user.IsAdmin,
                    user.IsEmailAuth,
                    user.IsPhoneAuth,
                    user.IsNewProfile,
                    user.OwnerId,
                    user.PackageId,
                    user.PackageExpiry,
                    user.CreatedAt,
                    Role = user.Role is null ? null : new
                    {
                        user.Role.Id,
                        user.Role.Name,
                        Permissions = user.Role.Permissions.Select(p => new
                        {
                            p.Id,
                            p.AppServiceId,
                            AppServiceName = p.AppService?.Name,
                            p.View,
                            p.Add,
                            p.Edit,
                            p.Delete
                        }).ToList()
                    }
                }
            };
        }

        // Users log in on the user side and admins on the admin side only.
        private async Task<ResponseType> FindAccount(string email, bool isAdmin)
        {
            // Matching on isAdmin keeps the two sides apart: an admin's email sent to the user
            // login finds nothing and gets 404.
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Email == email && u.IsAdmin == isAdmin);
            if (user is null)
            {
                return new ResponseType { StatusCode = 404, Title = "User not found." };
            }
            return new ResponseType { StatusCode = 200, Title = "User found.", Data = user };
        }

        private async Task<ResponseType> SendResetCode(string email, int otp, bool isAdmin)
        {
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Email == email && u.IsAdmin == isAdmin);
            if (user is null)
            {
                return new ResponseType { StatusCode = 404, Title = "User not found." };
            }
            // Reset codes always go by email only, whatever the two-factor settings. They use the
            // user's single code slot, so a reset code replaces any login code still pending.
            return await _codes.Send(user, otp, "Your password reset code.", true, false);
        }

        private async Task<ResponseType> ResetWithCode(ResetPasswordDto resetPasswordDto, bool isAdmin)
        {
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Email == resetPasswordDto.Email && u.IsAdmin == isAdmin);
            if (user is null)
            {
                return new ResponseType { StatusCode = 404, Title = "User not found." };
            }

            // Accept clears the code as soon as it matches, so the code is used up even if the
            // password save below fails.
            var accepted = await _codes.Accept(user, resetPasswordDto.OtpCode);
            if (accepted.StatusCode != 200)
            {
                return accepted;
            }
            user.Password = resetPasswordDto.Password;
            await _context.SaveChangesAsync();
            return new ResponseType { StatusCode = 200, Title = "Password reset successfully." };
        }

        private async Task<bool> SendVerificationEmail(User user)
        {
            // Returns whether the email service reported success. The body comes from
            // AccountEmails.VerifyAccount, given the user's first name and id.
            return await _emailServices.SendEmailAsync(user.Email, "Verify your account", AccountEmails.VerifyAccount(user.FirstName, user.Id));
        }
    }
}

/*
 * Reads and changes the signed-in account's profile and switches its email and phone two-factor
 * settings, for both the user and the admin interfaces. The methods that take a user id load that
 * user and answer 404 when there is none. One-time codes go to a OneTimeCodes instance, which
 * sends them and checks them. Sending a code and acting on it are separate calls: a Generate or
 * Disable call sends the caller's code, and a later Verify or Confirm call hands it to
 * SwitchWithCode, which changes the flag only when OneTimeCodes accepts the code.
 */
using DataLayer.Dtos.ProfileDto;
using DataLayer.Dtos.UserDto;
using DataLayer.EmailConfigurations;
using DataLayer.Repository.AdminRepo.AdminProfileRepo;
using DataLayer.Repository.AuthRepo;
using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.ProfileRepo
{
    // The profile of the signed-in account; users and admins share it.
    public class ProfileRepository : RepositoryBase, IProfileRepository, IAdminProfileRepository
    {
        /// <summary>
        /// Handles sending and checking codes. It is given the same PrmsDbContext as this
        /// repository, along with the email and SMS services passed to the constructor.
        /// </summary>
        private readonly OneTimeCodes _codes;

        public ProfileRepository(PrmsDbContext context, IEmailServices emailServices, ISmsService smsService) : base(context)
        {
            _codes = new OneTimeCodes(context, emailServices, smsService);
        }

        public async Task<ResponseType> GetUser(Guid userId)
        {
            // The projection leaves the password out of the returned data.
            var user = await _context.Users
                .Where(u => u.Id == userId)
                .Select(u => new
                {
                    u.Id,
                    u.FirstName,
                    u.LastName,
                    u.Email,
                    u.Phone,
                    u.FirmName,
                    u.Country,
                    u.Status,
                    u.IsAdmin,
                    u.IsEmailAuth,
                    u.IsPhoneAuth,
                    u.IsNewProfile,
                    u.CreatedAt
                })
                .FirstOrDefaultAsync();
            if (user is null)
            {
                return new ResponseType { StatusCode = 404, Title = "User not found." };
            }
            return new ResponseType { StatusCode = 200, Title = "User found.", Data = user };
        }

        public async Task<ResponseType> UpdateProfile(UpdateUserDto updateUserDto, Guid userId)
        {
            var user = await GetUserAsync(userId);
            if (user is null)
            {
                return new ResponseType { StatusCode = 404, Title = "User not found." };
            }

            // All five fields are overwritten with the dto's values, so a field left null in the
            // dto is stored as null.
            user.FirstName = updateUserDto.FirstName;
            user.LastName = updateUserDto.LastName;
            user.Phone = updateUserDto.Phone;
            user.FirmName = updateUserDto.FirmName;
            user.Country = updateUserDto.Country;
            await _context.SaveChangesAsync();
            return new ResponseType { StatusCode = 200, Title = "Profile updated successfully." };
        }

        // Answers whether the account still has to set up its profile.
        public async Task<ResponseType> SetNewProfile(Guid userId)
        {
            var user = await GetUserAsync(userId);
            if (user is null)
            {
                return new ResponseType { StatusCode = 404, Title = "User not found." };
            }
            return new ResponseType { StatusCode = 200, Title = "New profile status found.", Data = new { isNewProfile = user.IsNewProfile } };
        }

        public async Task<ResponseType> SetNewProfile(SetNewProfileDto setNewProfileDto, Guid userId)
        {
            var user = await GetUserAsync(userId);
            if (user is null)
            {
                return new ResponseType { StatusCode = 404, Title = "User not found." };
            }

            user.FirstName = setNewProfileDto.FirstName;
            user.LastName = setNewProfileDto.LastName;
            user.Phone = setNewProfileDto.Phone;
            user.Country = setNewProfileDto.Country;
            // The password is stored exactly as the dto carries it. Clearing IsNewProfile makes
            // the Guid-only overload report false from then on.
            user.Password = setNewProfileDto.Password;
            user.IsNewProfile = false;
            await _context.SaveChangesAsync();
            return new ResponseType { StatusCode = 200, Title = "Profile set up successfully." };
        }

        // The service has checked the current password and put the new one on the user.
        public async Task<ResponseType> ChangePassword(User user)
        {
            // Update marks the user's properties as modified, so all its columns are written; a
            // user not tracked by this context is attached first.
            _context.Users.Update(user);
            await _context.SaveChangesAsync();
            return new ResponseType { StatusCode = 200, Title = "Password changed successfully." };
        }

        public async Task<ResponseType> GenerateTwoFactorEmailOtp(Guid userId, int otp)
        {
            var user = await GetUserAsync(userId);
            if (user is null)
            {
                return new ResponseType { StatusCode = 404, Title = "User not found." };
            }
            // The two flags are (true, false) for the email codes here and (false, true) for the
            // phone code, matching the channel named in each message.
            return await _codes.Send(user, otp, "Your code to enable email two-factor authentication.", true, false);
        }

        public async Task<ResponseType> GenerateTwoFactorPhoneOtp(Guid userId, int otp)
        {
            var user = await GetUserAsync(userId);
            if (user is null)
            {
                return new ResponseType { StatusCode = 404, Title = "User not found." };
            }
            return await _codes.Send(user, otp, "Your code to enable phone two-factor authentication.", false, true);
        }

        public async Task<ResponseType> VerifyTwoFactorEmailOtp(Guid userId, int otp)
        {
            return await SwitchWithCode(userId, otp, "email", true);
        }

        public async Task<ResponseType> VerifyTwoFactorPhoneOtp(Guid userId, int otp)
        {
            // Phone verification always switches phone two-factor on, just as the email one does;
            // none of the user-side members here turns phone two-factor off.
            return await SwitchWithCode(userId, otp, "phone", true);
        }

        public async Task<ResponseType> DisableTwoFactorEmailOtp(Guid userId, int otp)
        {
            var user = await GetUserAsync(userId);
            if (user is null)
            {
                return new ResponseType { StatusCode = 404, Title = "User not found." };
            }
            return await _codes.Send(user, otp, "Your code to disable email two-factor authentication.", true, false);
        }

        public async Task<ResponseType> ConfirmDisableTwoFactorEmailOtp(Guid userId, int otp)
        {
            // Passing false turns email two-factor off on a right code, even when it is already
            // off.
            return await SwitchWithCode(userId, otp, "email", false);
        }

        // Admins: sends the code by email or text message.
        public async Task<ResponseType> GenerateTwoFactorOtp(Guid userId, int otp, string type)
        {
            // The type is checked before the user is looked up, so an invalid type answers 409
            // even for an unknown user id.
            if (!IsTwoFactorType(type))
            {
                return new ResponseType { StatusCode = 409, Title = "Two-factor type must be email or phone." };
            }
            var user = await GetUserAsync(userId);
            if (user is null)
            {
                return new ResponseType { StatusCode = 404, Title = "User not found." };
            }
            // "EMAIL" lowers to "email" and sends by email; "Phone" sends by phone.
            bool byEmail = type.ToLower() == "email";
            return await _codes.Send(user, otp, "Your two-factor authentication code.", byEmail, !byEmail);
        }

        // Admins: the right code switches that kind of two-factor on, or off when it is on.
        public async Task<ResponseType> VerifyTwoFactorOtp(Guid userId, int otp, string type)
        {
            if (!IsTwoFactorType(type))
            {
                return new ResponseType { StatusCode = 409, Title = "Two-factor type must be email or phone." };
            }
            // The type is passed lowered because SwitchWithCode compares it with the lower-case
            // "email" only.
            return await SwitchWithCode(userId, otp, type.ToLower(), null);
        }

        // Switches that kind of two-factor on or off (null: to the other state) on the right code.
        private async Task<ResponseType> SwitchWithCode(Guid userId, int otp, string type, bool? switchOn)
        {
            var user = await GetUserAsync(userId);
            if (user is null)
            {
                return new ResponseType { StatusCode = 404, Title = "User not found." };
            }

            // Any answer from Accept other than 200 is returned as it is, and nothing on the user
            // is changed or saved.
            var accepted = await _codes.Accept(user, otp);
            if (accepted.StatusCode != 200)
            {
                return accepted;
            }
            // With switchOn null, the new state is the opposite of the current flag: if
            // IsPhoneAuth is true, on becomes false and the title reads "Phone two-factor
            // authentication disabled."
            bool on = switchOn ?? !(type == "email" ? user.IsEmailAuth : user.IsPhoneAuth);
            // Any type other than "email" goes to the phone flag; the callers in this class only
            // pass "email" or "phone".
            if (type == "email")
            {
                user.IsEmailAuth = on;
            }
            else
            {
                user.IsPhoneAuth = on;
            }
            await _context.SaveChangesAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = $"{(type == "email" ? "Email" : "Phone")} two-factor authentication {(on ? "enabled" : "disabled")}."
            };
        }

        private static bool IsTwoFactorType(string type)
        {
            // The null-conditional calls make a null type give false instead of throwing.
            return type?.ToLower() == "email" || type?.ToLower() == "phone";
        }
    }
}

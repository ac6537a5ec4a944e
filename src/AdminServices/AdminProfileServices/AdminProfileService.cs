/*
 * Runs the admin's own profile work: reading and updating details, the two-factor code flow,
 * first-time profile setup, and password change. Most methods pass straight to the profile
 * repository. Password handling is kept here, where new passwords are hashed and the current one
 * is checked against the stored hash before the repository sees them.
 */
using System.Security.Cryptography;
using BusinessLayer.Services.AuthServices;
using DataLayer.Dtos.AdminDtos.AdminProfileDto;
using DataLayer.Dtos.ProfileDto;
using DataLayer.Dtos.UserDto;
using DataLayer.Repository.AdminRepo.AdminProfileRepo;
using DataLayer.Utils;

namespace BusinessLayer.Services.AdminServices.AdminProfileServices
{
    public class AdminProfileService : IAdminProfileService
    {
        private readonly IAdminProfileRepository _adminProfileRepository;
        public AdminProfileService(IAdminProfileRepository adminProfileRepository)
        {
            _adminProfileRepository = adminProfileRepository;
        }

        public async Task<ResponseType> GetUser(Guid userId)
        {
            return await _adminProfileRepository.GetUser(userId);
        }

        public async Task<ResponseType> UpdateProfile(UpdateUserDto updateUserDto, Guid userId)
        {
            return await _adminProfileRepository.UpdateProfile(updateUserDto, userId);
        }

        /// <summary>
        /// The five-digit code is made here and handed, with type, to the repository, which stores
        /// or sends it. VerifyTwoFactorOtp later compares against it.
        /// </summary>
        public async Task<ResponseType> GenerateTwoFactorOtp(Guid userId, string type)
        {
            return await _adminProfileRepository.GenerateTwoFactorOtp(userId, GenerateOtp(), type);
        }

        public async Task<ResponseType> VerifyTwoFactorOtp(Guid userId, int otpCode, string type)
        {
            return await _adminProfileRepository.VerifyTwoFactorOtp(userId, otpCode, type);
        }
        /// <summary>
        /// The exclusive upper bound gives 10000 to 99999, so codes are always five digits.
        /// </summary>
        private int GenerateOtp()
        {
            return RandomNumberGenerator.GetInt32(10000, 100000);
        }
        /// <summary>
        /// This overload takes only the user id. The overload below also takes a DTO whose password
        /// is hashed first.
        /// </summary>
        public async Task<ResponseType> SetNewProfile(Guid userId)
        {
            return await _adminProfileRepository.SetNewProfile(userId);
        }

        public async Task<ResponseType> SetNewProfile(SetNewProfileDto setNewProfileDto, Guid userId)
        {
            setNewProfileDto.Password = PasswordConfigurations.Hash(setNewProfileDto.Password);
            return await _adminProfileRepository.SetNewProfile(setNewProfileDto, userId);
        }

        /// <summary>
        /// Loads the user entity, then returns 404 if none exists and 403 if CurrentPassword does
        /// not match the stored hash. Otherwise it hashes the new password from the Passowrd field
        /// into the entity and saves the whole entity through the repository.
        /// </summary>
        public async Task<ResponseType> ChangePassword(ChangePasswordDto changePasswordDto, Guid userId)
        {
            var user = await _adminProfileRepository.GetUserAsync(userId);
            // An empty property pattern matches any non-null value, so this is a null check.
            if (user is { })
            {

                if (!PasswordConfigurations.Verify(changePasswordDto.CurrentPassword, user.Password))
                {
                    return new ResponseType
                    {
                        StatusCode = 403,
                        Title = "Current password is incorrect."
                    };
                }

                user.Password = PasswordConfigurations.Hash(changePasswordDto.Passowrd);
                return await _adminProfileRepository.ChangePassword(user);
            }
            return new ResponseType
            {
                StatusCode = 404,
                Title = "User not found."
            };
        }

    }
}

/*
 * Manages a user's profile, password and two-factor codes, mostly by passing calls to the profile
 * repository. Generate and disable calls create a fresh five-digit code here and hand it to the
 * repository. Verify and confirm calls pass the code the user entered back to it. A password
 * change loads the user, checks the current password, refuses reuse of it and then stores a new
 * hash. The SetNewProfile overload that takes a DTO hashes the supplied password before saving.
 */
using DataLayer.Dtos.AdminDtos.AdminProfileDto;
using DataLayer.Dtos.ProfileDto;
using DataLayer.Dtos.UserDto;
using DataLayer.Repository.ProfileRepo;
using DataLayer.Utils;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BusinessLayer.Services.AuthServices;

namespace BusinessLayer.Services.ProfileServices
{
    public class ProfileService : IProfileService
    {
        private readonly IProfileRepository _profileRepository;

        public ProfileService(IProfileRepository profileRepository)
        {
            _profileRepository = profileRepository;
        }

        public async Task<ResponseType> UpdateProfile(UpdateUserDto updateUserDto, Guid userId)
        {
            return await _profileRepository.UpdateProfile(updateUserDto, userId);
        }


        public async Task<ResponseType> GenerateTwoFactorEmailOtp(Guid userId)
        {
            return await _profileRepository.GenerateTwoFactorEmailOtp(userId,GenerateOtp());
        }

        public async Task<ResponseType> DisableTwoFactorEmailOtp(Guid userId)
        {
            // Disabling issues a new code too; ConfirmDisableTwoFactorEmailOtp later receives the
            // code the user sends back.
            return await _profileRepository.DisableTwoFactorEmailOtp(userId, GenerateOtp());
        }


        public async Task<ResponseType> GenerateTwoFactorPhoneOtp(Guid userId) 
        { 
        return await _profileRepository.GenerateTwoFactorPhoneOtp(userId,GenerateOtp());
        }

        public async Task<ResponseType> VerifyTwoFactorEmailOtp(Guid userId, int otp)
        {
            return await _profileRepository.VerifyTwoFactorEmailOtp(userId, otp);
        }
        public async Task<ResponseType> VerifyTwoFactorPhoneOtp(Guid userId, int otp)
        {
            return await _profileRepository.VerifyTwoFactorPhoneOtp(userId, otp);
        }

        public async Task<ResponseType> GetUser(Guid userId)
        {
            return await _profileRepository.GetUser(userId);
        }

        private int GenerateOtp()
        {
            // The upper bound is exclusive, so codes range from 10000 to 99999 and always have
            // five digits.
            return RandomNumberGenerator.GetInt32(10000, 100000);
        }

        public async Task<ResponseType> SetNewProfile(Guid userId)
        {
            return await _profileRepository.SetNewProfile(userId);
        }

        public async Task<ResponseType> SetNewProfile(SetNewProfileDto setNewProfileDto, Guid userId)
        {
           // The clear password in the DTO is replaced in place by its hash, so the repository
           // never receives the plain text.
           setNewProfileDto.Password = PasswordConfigurations.Hash(setNewProfileDto.Password);
            return await _profileRepository.SetNewProfile(setNewProfileDto,userId);
        }

        public async Task<ResponseType> ChangePassword(ChangePasswordDto changePasswordDto, Guid userId)
        {
            var user = await _profileRepository.GetUserAsync(userId);
            // A null user skips both checks and falls through to the 404 at the end.
            if(user is not null)
            {
                // Check if tne cureent provided password is correct or not.
                if (!PasswordConfigurations.Verify(changePasswordDto.CurrentPassword, user.Password))
                {
                    return new ResponseType
                    {
                        StatusCode = 403,
                        Title = "Current password is incorrect."
                    };
                }
                // Check if the provided new password is the same as the current password or not
                if(PasswordConfigurations.Verify(changePasswordDto.Passowrd, user.Password))
                {
                    return new ResponseType
                    {
                        StatusCode = 409,
                        Title = "Cannot use the previous password."
                    };
                }
                else
                {
                // The loaded user object is updated with the new hash and passed back to the
                // repository to be saved.
                user.Password = PasswordConfigurations.Hash(changePasswordDto.Passowrd);
                return await _profileRepository.ChangePassword(user);
                }
                

            }
            return new ResponseType
            {
                StatusCode = 404,
                Title = "User not found."
            };
        }

        public async Task<ResponseType> ConfirmDisableTwoFactorEmailOtp(Guid userId, int otp)
        {
            return await _profileRepository.ConfirmDisableTwoFactorEmailOtp(userId, otp);
        }
    }
}

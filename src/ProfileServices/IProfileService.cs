/*
 * Declares operations on a single user's profile: updating details, setting a profile, changing a
 * password, and generating, verifying and disabling two-factor email and phone codes. Each member
 * is keyed by userId.
 */
using BusinessLayer.Services.PlaceHolderServices;
using DataLayer.Dtos.ProfileDto;
using DataLayer.Utils;
using System;
using System.Threading.Tasks;
using DataLayer.Dtos.UserDto;
using Microsoft.AspNetCore.Http;
using DataLayer.Dtos.AdminDtos.AdminProfileDto;

namespace BusinessLayer.Services.ProfileServices
{
    public interface IProfileService
    {
        Task<ResponseType> UpdateProfile(UpdateUserDto updateUserDto, Guid userId);
        Task<ResponseType> GenerateTwoFactorEmailOtp(Guid userId);
        Task<ResponseType> GenerateTwoFactorPhoneOtp(Guid userId);
        /// <summary>
        /// Codes are passed as int, so a code with leading zeros reaches the method without them,
        /// for example 012345 as 12345.
        /// </summary>
        Task<ResponseType> VerifyTwoFactorEmailOtp(Guid userId, int otp);
        Task<ResponseType> VerifyTwoFactorPhoneOtp(Guid userId, int otp);
        Task<ResponseType> GetUser(Guid userId);
        Task<ResponseType> SetNewProfile(Guid userId);
        /// <summary>
        /// Overloads SetNewProfile; this form also takes a SetNewProfileDto, the other only userId.
        /// </summary>
        Task<ResponseType> SetNewProfile(SetNewProfileDto setNewProfileDto, Guid userId);
        Task<ResponseType> ChangePassword(ChangePasswordDto changePasswordDto, Guid userId);
        Task<ResponseType> DisableTwoFactorEmailOtp(Guid userId);
        Task<ResponseType> ConfirmDisableTwoFactorEmailOtp(Guid userId, int otp);
    }
}

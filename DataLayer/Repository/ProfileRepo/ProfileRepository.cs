using DataLayer.Dtos.AdminDtos.AdminProfileDto;
using DataLayer.Dtos.AdminDtos.AdminStripeDto;
using DataLayer.Dtos.AdminDtos.AuthDto;
using DataLayer.Dtos.AdminDtos.MembershipDto;
using DataLayer.Dtos.AdminDtos.SubscriberDto;
using DataLayer.Dtos.BillingDtos;
using DataLayer.Dtos.CaseDtos;
using DataLayer.Dtos.CoverTemplateDto;
using DataLayer.Dtos.Dashboard;
using DataLayer.Dtos.DownloadDtos;
using DataLayer.Dtos.FileDto.FinalizeBulkDtos;
using DataLayer.Dtos.FileDto.FinalizeCaseDtos;
using DataLayer.Dtos.FileDto;
using DataLayer.Dtos.MarketingLibraryDto;
using DataLayer.Dtos.PermissionsDto;
using DataLayer.Dtos.PlaceHolderDto;
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Dtos.ProfileDto;
using DataLayer.Dtos.ReportDto;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.StaffDto;
using DataLayer.Dtos.UserDto;
using DataLayer.Utils;
using EzPrms.Configurations;
using EzPrms.Models;
using Newtonsoft.Json.Linq;
using EzPrms.Models.PrmsPrmsDbContext;

namespace DataLayer.Repository.ProfileRepo
{
    public class ProfileRepository : RepositoryBase, IProfileRepository, DataLayer.Repository.AdminRepo.AdminProfileRepo.IAdminProfileRepository
    {
        public ProfileRepository(PrmsDbContext context) : base(context)
        {
        }

        public async Task<ResponseType> UpdateProfile(UpdateUserDto updateUserDto, Guid userId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> GenerateTwoFactorEmailOtp(Guid userId, int otp)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> GenerateTwoFactorPhoneOtp(Guid userId, int otp)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> VerifyTwoFactorEmailOtp(Guid userId, int otp)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> VerifyTwoFactorPhoneOtp(Guid userId, int otp)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> DisableTwoFactorEmailOtp(Guid userId, int otp)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> ConfirmDisableTwoFactorEmailOtp(Guid userId, int otp)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> GetUser(Guid userId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> SetNewProfile(Guid userId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> SetNewProfile(SetNewProfileDto setNewProfileDto, Guid userId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> ChangePassword(User user)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> GenerateTwoFactorOtp(Guid userId, int otp, string type)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> VerifyTwoFactorOtp(Guid userId, int otp, string type)
        {
            throw new NotImplementedException();
        }
    }
}

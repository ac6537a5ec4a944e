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

namespace DataLayer.Repository.AuthRepo
{
    public class AuthRepository : RepositoryBase, IAuthRepository, DataLayer.Repository.AdminRepo.AdminAuthRepo.IAdminAuthRepository
    {
        public AuthRepository(PrmsDbContext context) : base(context)
        {
        }

        public async Task<ResponseType> RegisterUser(User user)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> Login(LoginUserDto loginUserDto)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> GenerateOtp(User user, int otp)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> validateOtp(User user, int otp)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> ResetPassword(string email, int otp)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> ResendEmail(ResendEmailDto resendEmailDto)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> VerifyResetPasswordOtp(ResetPasswordDto resetPasswordDto)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> VerifyAccount(Guid userId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> Me(Guid userId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> Login(AdminLoginDto adminLoginDto)
        {
            throw new NotImplementedException();
        }
    }
}

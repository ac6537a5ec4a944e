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

namespace DataLayer.Repository.AdminRepo.AdminSubscriberRepo
{
    public class AdminSubscriberRepository : RepositoryBase, IAdminSubscriberRepository
    {
        public AdminSubscriberRepository(PrmsDbContext context) : base(context)
        {
        }

        public async Task<ResponseType> GetAllSubscribers(Guid userId, int pageNo, int pageSize, string firstName, string lastName, string phone, string email, UserStatuses? status)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> DeleteSubscriber(Guid subscriberId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> AddSubscriber(AddSubscriberDto addSubscriberDto)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> UpdateSubscriberStatus(UserStatuses userStatus, Guid userId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> UpdateSubscriberPackage(string type, int days, Guid userId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> UpdateSubscriberProfile(UpdateSubscriberDto updateSubscriberDto, Guid userId)
        {
            throw new NotImplementedException();
        }
    }
}

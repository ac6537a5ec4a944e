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

namespace DataLayer.Repository.MarketingLbraryRepo
{
    public class MarketingLbraryRepository : RepositoryBase, IMarketingLbraryRepository
    {
        public MarketingLbraryRepository(PrmsDbContext context) : base(context)
        {
        }

        public async Task<ResponseType> UploadMarketingLibraryTemplate(CreateMarketingLibraryDto createMarketingLibraryDto, Guid userId, string templateName)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> DeleteMarketingLibraryById(Guid marketingLibraryId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> GetAllMarketingLibrary(Guid userId, int pageNo, int pageSize, string query, int filterBy, string fromCreate, string toCreate)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> GetMarketingLibraryById(Guid marketingLibraryId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> GetAllMarketingLibrary(Guid userId)
        {
            throw new NotImplementedException();
        }
    }
}

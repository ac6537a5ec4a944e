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

namespace DataLayer.Repository.CoverTemplateRepo
{
    public class CoverTemplateRepository : RepositoryBase, ICoverTemplateRepository
    {
        public CoverTemplateRepository(PrmsDbContext context) : base(context)
        {
        }

        public async Task<ResponseType> UploadCoverTemplate(CreateCoverTemplateDto createCoverTemplateDto, Guid userId, string templateName)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> GetAllCoverTemplates(Guid userId, int pageNo, int pageSize, string query, int filterBy, string fromCreate, string toCreate, string fromUpdate, string toUpdate)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> DeleteCoordinatesForPlaceHolder(Guid coordinateid)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> DeleteCoverTemplateById(Guid coverTemplateId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> GetCoverTemplateById(Guid coverTemplateId, Guid userId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> UpdateCoverTemplate(DataLayer.Dtos.CoverTemplateDto.UpdateCoverTemplateDtos.UpdateCoverTemplateDto updateCoverTemplateDto, Guid userId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> GetCoverTemplateByIdWithCaseDetails(CoverLetterViewDto coverLetterViewDto)
        {
            throw new NotImplementedException();
        }
    }
}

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

namespace DataLayer.Repository.FileRepo
{
    public partial class FileRepo
    {
        public async Task<List<Case>> GetCasePathsAsync(Guid reportId, string qualificationType)
        {
            throw new NotImplementedException();
        }

        public async Task<Case> GetCaseAsync(Guid caseId)
        {
            throw new NotImplementedException();
        }

        public async Task<CoverTemplate> GetCovertemplateAsync(Guid coverTemplateId)
        {
            throw new NotImplementedException();
        }

        public async Task<MarketingLibrary> GetMarketingLibraryAsync(Guid marketingLibraryId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> GetCoordinatesForCoverTemplate(Guid coverTemplateId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> AddPassenger(Case myCase, string filePath, string name, string coverLetterPath)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> FinalizeCase(List<FinalizeCaseDto2> finalizeCaseDto)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> FinalizeCase(List<FinalizeBulkDto2> flist, Case myCase, string coverLetterPath)
        {
            throw new NotImplementedException();
        }
    }
}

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
    public partial class FileRepo : RepositoryBase, IFileRepo
    {
        public FileRepo(PrmsDbContext context) : base(context)
        {
        }

        public async Task<ResponseType> GetAllFiles(Guid userId, int pageNo, int pageSize, string query, int filterBy, string uploadedFrom, string uploadedTo)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> UpdateQualification(Guid caseId, UpdateQualificationDto updateQualificationDto, Guid userId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> ViewReportById(Guid reportId, int pageNo, int pageSize)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> VerifyCase(Guid caseId, Guid userId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> ConvertCase(Guid caseId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> QualifyCase(Guid caseId, QualificationStatuses status, Guid userId, string message)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> AddNewPassenger(AddNewPassengerDto addNewPassengerDto)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> UpdatePassenger(Guid caseId, UpdatePassengerDto updatePassengerDto)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> RemovePassenger(Guid caseId, RemovePassengerDto removePassengerDto)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> UpdateCaseType(Guid caseId, UpdateCaseTypeDto updateCaseTypeDto)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> ViewCaseById(Guid caseId)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> UpdateCaseDetails(Guid caseId, JObject caseData)
        {
            throw new NotImplementedException();
        }

        public async Task<ResponseType> ViewReportForNewCaseById(Guid reportId)
        {
            throw new NotImplementedException();
        }

    }
}

/*
 * Declares the repository contracts for placeholders, police, cover and marketing templates,
 * reports, files and cases, downloads, finalized documents, case search and the two dashboards,
 * each in its own namespace. Most methods return a ResponseType whose StatusCode, Title and Data
 * carry the outcome; CoverTemplateRepository, for one, reports a missing row as a 404 response
 * rather than throwing. A few methods return models such as User, Case, CoverTemplate or Report,
 * or plain strings and lists, for callers that work on the entity itself. Four interfaces each
 * declare their own GetUserAsync, so the user lookup can be reached through any of them.
 */
using DataLayer.Dtos.CaseDtos;
using DataLayer.Dtos.CoverTemplateDto;
using DataLayer.Dtos.Dashboard;
using DataLayer.Dtos.DownloadDtos;
using DataLayer.Dtos.FileDto;
using DataLayer.Dtos.FileDto.FinalizeBulkDtos;
using DataLayer.Dtos.FileDto.FinalizeCaseDtos;
using DataLayer.Dtos.MarketingLibraryDto;
using DataLayer.Dtos.PlaceHolderDto;
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Dtos.ReportDto;
using DataLayer.Utils;
using EzPrms.Configurations;
using EzPrms.Models;
using Newtonsoft.Json.Linq;

namespace DataLayer.Repository.PlaceHolderRepo
{
    /// <summary>
    /// Deleting and updating a placeholder take no user id, while listing and fetching one
    /// placeholder are scoped by userId. Listing also narrows by placeholderName and is paged by
    /// pageNo and pageSize.
    /// </summary>
    public interface IPlaceHolderRepository
    {
        Task<ResponseType> CreatePlaceHolder(CreatePlaceHolderDto createPlaceHolderDto);
        Task<User> GetUserAsync(Guid userId);
        Task<ResponseType> DeletePlaceHolderById(Guid placeholderId);
        Task<ResponseType> UpdatePlaceHolderById(UpdatePlaceHolderDto updatePlaceHolderDto);
        Task<ResponseType> GetAllPlaceHolders(Guid userId, int pageNo, int pageSize, string placeholderName);
        Task<ResponseType> GetPlaceHolder(Guid userId, Guid placeholderId);
    }
}

namespace DataLayer.Repository.PoliceTemplateRepo
{
    /// <summary>
    /// Mirrors ICoverTemplateRepository for police templates: upload, paged and filtered listing,
    /// fetch by id, update, and single-coordinate deletion. The list filter passes its four date
    /// bounds as strings, in the same order as GetAllCoverTemplates.
    /// </summary>
    public interface IPoliceTemplateRepository
    {
        /// <summary>
        /// templateName travels apart from the DTO. In the cover counterpart, that name is used
        /// only when the DTO's own Name is blank.
        /// </summary>
        Task<ResponseType> UploadPoliceTemplate(CreatePoliceTemplateDto createPoliceTemplateDto, Guid userId, string templateName);
        Task<ResponseType> DeleteCoordinatesForPlaceHolder(Guid coordinateid);
        Task<ResponseType> GetTemplateById(Guid templateId, Guid userId);
        Task<ResponseType> GetAllTemplates(Guid userId, int pageNo, int pageSize, string query, int filterBy, string fromCreate, string toCreate, string fromUpdate, string toUpdate);
        Task<User> GetUserAsync(Guid userId);
        /// <summary>
        /// Unlike DeleteCoverTemplateById, this takes a password and the user id as well as the
        /// template id.
        /// </summary>
        Task<ResponseType> DeleteTemplateById(Guid templateId, string password, Guid userId);
        /// <summary>
        /// The DTO type is written in full because UpdatePoliceTemplateDto names both a namespace
        /// and the class inside it. With DataLayer.Dtos.PoliceTemplateDto imported, the bare name
        /// would bind to the namespace.
        /// </summary>
        Task<ResponseType> UpdatePoliceTemplate(DataLayer.Dtos.PoliceTemplateDto.UpdatePoliceTemplateDto.UpdatePoliceTemplateDto updatePoliceTemplateDto, Guid userId);
    }
}

namespace DataLayer.Repository.CoverTemplateRepo
{
    /// <summary>
    /// Implemented by CoverTemplateRepository. Reads and updates there are scoped to userId, while
    /// delete, coordinate delete and the case preview look up by id alone.
    /// </summary>
    public interface ICoverTemplateRepository
    {
        Task<ResponseType> UploadCoverTemplate(CreateCoverTemplateDto createCoverTemplateDto, Guid userId, string templateName);
        Task<ResponseType> GetAllCoverTemplates(Guid userId, int pageNo, int pageSize, string query, int filterBy, string fromCreate, string toCreate, string fromUpdate, string toUpdate);
        Task<ResponseType> DeleteCoordinatesForPlaceHolder(Guid coordinateid);
        Task<User> GetUserAsync(Guid userId);
        Task<ResponseType> DeleteCoverTemplateById(Guid coverTemplateId);
        Task<ResponseType> GetCoverTemplateById(Guid coverTemplateId, Guid userId);
        /// <summary>
        /// Fully qualified for the same reason as UpdatePoliceTemplateDto: the namespace
        /// UpdateCoverTemplateDtos and the class would otherwise clash.
        /// </summary>
        Task<ResponseType> UpdateCoverTemplate(DataLayer.Dtos.CoverTemplateDto.UpdateCoverTemplateDtos.UpdateCoverTemplateDto updateCoverTemplateDto, Guid userId);
        /// <summary>
        /// Builds the cover letter preview for one case, pairing each template coordinate with a
        /// value from that case's extracted data.
        /// </summary>
        Task<ResponseType> GetCoverTemplateByIdWithCaseDetails(CoverLetterViewDto coverLetterViewDto);
    }
}

namespace DataLayer.Repository.MarketingLbraryRepo
{
    /// <summary>
    /// Two GetAllMarketingLibrary overloads exist. One is paged and filtered by a query, filterBy
    /// and a created-date range given as strings. The other takes only the user id.
    /// </summary>
    public interface IMarketingLbraryRepository
    {
        Task<ResponseType> UploadMarketingLibraryTemplate(CreateMarketingLibraryDto createMarketingLibraryDto, Guid userId, string templateName);
        Task<User> GetUserAsync(Guid userId);
        Task<ResponseType> DeleteMarketingLibraryById(Guid marketingLibraryId);
        Task<ResponseType> GetAllMarketingLibrary(Guid userId, int pageNo, int pageSize, string query, int filterBy, string fromCreate, string toCreate);
        Task<ResponseType> GetMarketingLibraryById(Guid marketingLibraryId);
        Task<ResponseType> GetAllMarketingLibrary(Guid userId);
    }
}

namespace DataLayer.Repository.ReportRepo
{
    /// <summary>
    /// Report operations: the coordinates of a police template, report upload, and Cancel and
    /// Avoid. Cancel takes only a report id; Avoid also takes an AvoidReportDto and the user id.
    /// </summary>
    public interface IReportRepository
    {
        Task<ResponseType> GetCoordinatesForTemplate(Guid policeTemplateId);
        Task<ResponseType> UploadReport(UploadReportDto uploadReportDto, Guid userId);
        Task<ResponseType> Cancel(Guid reportId);
        Task<ResponseType> Avoid(AvoidReportDto dto, Guid userId);
    }
}

namespace DataLayer.Repository.FileRepo
{
    /// <summary>
    /// Most case operations take the case id as a separate argument next to their DTO.
    /// UpdateCaseDetails accepts a raw JObject rather than a typed DTO.
    /// </summary>
    public interface IFileRepo
    {
        Task<ResponseType> GetAllFiles(Guid userId, int pageNo, int pageSize, string query, int filterBy, string uploadedFrom, string uploadedTo);
        Task<ResponseType> UpdateQualification(Guid caseId, UpdateQualificationDto updateQualificationDto, Guid userId);
        Task<ResponseType> ViewReportById(Guid reportId, int pageNo, int pageSize);
        Task<ResponseType> VerifyCase(Guid caseId, Guid userId);
        Task<ResponseType> ConvertCase(Guid caseId);
        /// <summary>
        /// QualificationStatuses is the enum whose Qualified, Unqualified and StandBy values
        /// DashboardCounts tallies per case.
        /// </summary>
        Task<ResponseType> QualifyCase(Guid caseId, QualificationStatuses status, Guid userId, string message);
        Task<ResponseType> AddNewPassenger(AddNewPassengerDto addNewPassengerDto);
        Task<ResponseType> UpdatePassenger(Guid caseId, UpdatePassengerDto updatePassengerDto);
        Task<ResponseType> RemovePassenger(Guid caseId, RemovePassengerDto removePassengerDto);
        Task<ResponseType> UpdateCaseType(Guid caseId, UpdateCaseTypeDto updateCaseTypeDto);
        Task<ResponseType> ViewCaseById(Guid caseId);
        Task<ResponseType> UpdateCaseDetails(Guid caseId, JObject caseData);
        Task<ResponseType> ViewReportForNewCaseById(Guid reportId);
        Task<List<Case>> GetCasePathsAsync(Guid reportId, string qualificationType);
        Task<Case> GetCaseAsync(Guid caseId);
        Task<CoverTemplate> GetCovertemplateAsync(Guid coverTemplateId);
        Task<MarketingLibrary> GetMarketingLibraryAsync(Guid marketingLibraryId);
        Task<ResponseType> GetCoordinatesForCoverTemplate(Guid coverTemplateId);
        Task<ResponseType> AddPassenger(Case myCase, string filePath, string name, string coverLetterPath);
        /// <summary>
        /// Two FinalizeCase overloads are told apart by list element type, FinalizeCaseDto2 or
        /// FinalizeBulkDto2. The bulk one also takes the Case and a cover letter path.
        /// </summary>
        Task<ResponseType> FinalizeCase(List<FinalizeCaseDto2> finalizeCaseDto);
        Task<ResponseType> FinalizeCase(List<FinalizeBulkDto2> flist, Case myCase, string coverLetterPath);
    }
}

namespace DataLayer.Repository.DownloadRepo
{
    /// <summary>
    /// Besides the two downloads, this exposes Case and CoverTemplate lookups and UpdateCaseAsync,
    /// which takes a whole Case model rather than a DTO.
    /// </summary>
    public interface IDownloadRepository
    {
        Task<ResponseType> DownloadPoliceReport(DownloadPoliceReportDto downloadPoliceReportDto);
        Task<ResponseType> DownloadCoverLetter(DownloadCoverLetterDto downloadCoverLetterDto);
        Task<ResponseType> GetCoordinatesForCoverTemplate(Guid coverTemplateId);
        Task<Case> GetCaseAsync(Guid caseId);
        Task<CoverTemplate> GetCovertemplateAsync(Guid coverTemplateId);
        Task<ResponseType> UpdateCaseAsync(Case myCase);
    }
}

namespace DataLayer.Repository.FinalizedDocumentsRepo
{
    /// <summary>
    /// GetFinalizedDocumentLinkById returns a bare string and GetFinalizedCasesLinks a list of
    /// strings, each selected by a type argument. The list method finalizedDate is the one typed
    /// filter; the others are strings.
    /// </summary>
    public interface IFinalizedDocumentsRepo
    {
        Task<ResponseType> GetAllFinalizedDocuments(Guid userId, int pageNo, int pageSize, string fileName, DateTime? finalizedDate, string templateName);
        Task<ResponseType> GetAllFinalizedIndividualDocuments(Guid userId, int pageNo, int pageSize, string fileName);
        Task<string> GetFinalizedDocumentLinkById(Guid caseId, string type);
        Task<Report> GetReportAsync(Guid reportId);
        Task<List<string>> GetFinalizedCasesLinks(Guid reportId, string type);
        Task<ResponseType> UpdateReportAsync(Report report);
    }
}

namespace DataLayer.Repository.SearchCaseRepo
{
    /// <summary>
    /// Every filter, including the accident date range, arrives as a string; the only typed
    /// arguments are the user id and the paging numbers.
    /// </summary>
    public interface ISearchCaseRepo
    {
        Task<ResponseType> GetAllCases(Guid userId, int pageNo, int pageSize, string clientName, string accidentDateFrom, string accidentDateTo, string qualificationStatus, string verificationStatus, string fileName, string caseNo);
    }
}

namespace DataLayer.Repository.DashboardRepo
{
    /// <summary>
    /// The type, from and to arguments match those of DashboardCounts.Frame. The optional userId
    /// narrows the data to one user.
    /// </summary>
    public interface IDashboardRepository
    {
        Task<ResponseType> DashboardStats(string type, DateTime? from, DateTime? to, Guid? userId);
        /// <summary>
        /// Returns the GlobalDashboardDto type that DashboardCounts.CountAsync fills, rather than a
        /// ResponseType.
        /// </summary>
        Task<GlobalDashboardDto> DownloadFileCountsCsv(string type, DateTime? from, DateTime? to, Guid? userId);
    }
}

namespace DataLayer.Repository.AdminRepo.AdminDashboardRepo
{
    /// <summary>
    /// Same shape as IDashboardRepository, but the optional narrowing is by organizationId instead
    /// of a single user.
    /// </summary>
    public interface IAdminDashboardRepository
    {
        Task<ResponseType> DashboardStats(string type, DateTime? from, DateTime? to, Guid? organizationId);
        Task<GlobalDashboardDto> DownloadFileCountsCsv(string type, DateTime? from, DateTime? to, Guid? organizationId);
    }
}

/*
 * Request and response shapes for reports and their cases. They cover uploading a report already
 * split into cases with their extracted values, voiding cases, changing case type or
 * qualification, finalizing from ordered pieces, editing passengers, adding a case by hand, and
 * the rows of search, download and finalized-document lists. Passenger data travels as free-form
 * JSON objects. Extracted values are string maps with the same JSON object shape that
 * Case.ExtractedData stores.
 */
using EzPrms.Configurations;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace DataLayer.Dtos.ReportDto
{
    /// <summary>
    /// Carries both the uploaded file and the FilePath string, plus one UploadCaseDto for each case
    /// cut from it.
    /// </summary>
    public class UploadReportDto
    {
        public Guid PoliceTemplateId { get; set; }
        public IFormFile Report { get; set; }
        public string FilePath { get; set; }
        public string ReportName { get; set; }
        public int TotalPages { get; set; }
        public int TotalCases { get; set; }
        public DateTime ReportDate { get; set; }
        /// <summary>
        /// Starts as an empty list, so an upload that sends no cases binds to an empty list and not
        /// to null.
        /// </summary>
        public List<UploadCaseDto> uploadCaseDtos { get; set; } = new();

        public class UploadCaseDto
        {
            public string CaseName { get; set; }
            public string FilePath { get; set; }
            /// <summary>
            /// A string, as in Case.Pages, not a numeric range.
            /// </summary>
            public string Pages { get; set; }
            public string CaseNo { get; set; }
            public string ClientName { get; set; }
            /// <summary>
            /// A string-to-string map, which serializes to the same JSON object shape that
            /// Case.ExtractedData holds.
            /// </summary>
            public Dictionary<string, string> extracteddata { get; set; } = new();
        }
    }

    public class AvoidReportDto
    {
        public Guid ReportId { get; set; }
        public List<Guid> CaseIds { get; set; } = new();
    }
}

namespace DataLayer.Dtos.FileDto
{
    public class UpdateCaseTypeDto
    {
        public string CaseType { get; set; }
    }

    public class UpdateQualificationDto
    {
        public QualificationStatuses Status { get; set; }
        public string Message { get; set; }
    }
}

namespace DataLayer.Dtos.FileDto.FinalizeCaseDtos
{
    /// <summary>
    /// One piece of a finalized case document. The meaning of Id depends on type, which points
    /// either at the case itself or at one of the user's templates.
    /// </summary>
    public class FinalizeCaseDto2
    {
        public Guid Id { get; set; }
        // "case", "covertemplate" or "marketinglibrary"
        public string type { get; set; }
        public int sequence { get; set; }
    }
}

namespace DataLayer.Dtos.FileDto.FinalizeBulkDtos
{
    /// <summary>
    /// Like FinalizeCaseDto2, but for a whole report, with a filter on which of its cases take
    /// part.
    /// </summary>
    public class FinalizeBulkDto2
    {
        public Guid Id { get; set; }
        // "report", "covertemplate" or "marketinglibrary"
        public string type { get; set; }
        public int sequence { get; set; }
        // "all" or a qualification status name
        public string qualificationType { get; set; }
    }
}

namespace DataLayer.Dtos.CaseDtos
{
    public class AddNewPassengerDto
    {
        public Guid CaseId { get; set; }
        /// <summary>
        /// A JObject with no fixed schema, so any passenger fields pass through unchecked.
        /// </summary>
        public JObject Passenger { get; set; }
    }

    public class UpdatePassengerDto
    {
        /// <summary>
        /// Picks the passenger by position, with no id, so the index must refer to the list as it
        /// stands when the request arrives.
        /// </summary>
        public int Index { get; set; }
        public JObject Passenger { get; set; }
    }

    public class RemovePassengerDto
    {
        public int Index { get; set; }
    }

    public class AddMannualCaseDto
    {
        public Guid reportId { get; set; }
        /// <summary>
        /// Pages are given as two integers here, while Case.Pages keeps them as a string.
        /// </summary>
        public int StartPage { get; set; }
        public int EndPage { get; set; }
        public JObject caseData { get; set; }
    }
}

namespace DataLayer.Dtos.CaseDto
{
    // One row of a case search.
    public class SearchCaseDto
    {
        public Guid Id { get; set; }
        public Guid ReportId { get; set; }
        public string FileName { get; set; }
        public string CaseName { get; set; }
        public string CaseNo { get; set; }
        public string ClientName { get; set; }
        public string Pages { get; set; }
        public string AccidentDate { get; set; }
        public bool IsVerified { get; set; }
        /// <summary>
        /// Null when the case has no qualification status set.
        /// </summary>
        public QualificationStatuses? QualificationStatus { get; set; }
    }
}

namespace DataLayer.Dtos.DownloadDtos
{
    public class DownloadPoliceReportDto
    {
        public Guid CaseId { get; set; }
    }

    public class DownloadCoverLetterDto
    {
        public Guid CaseId { get; set; }
        public Guid CoverTemplateId { get; set; }
    }
}

namespace DataLayer.Dtos.FinalizedDocumentsDto
{
    // One row of the finalized-documents list.
    public class FinalizedDocumentDto
    {
        public Guid CaseId { get; set; }
        public Guid ReportId { get; set; }
        public string ReportName { get; set; }
        public string CaseName { get; set; }
        public string ClientName { get; set; }
        public DateTime? FinalizedAt { get; set; }
        public string TemplateNames { get; set; }
    }

    // One row of the passenger (individual) documents list; the paths are object keys.
    public class FinalizedIndividualDocumentDto
    {
        public Guid Id { get; set; }
        public Guid CaseId { get; set; }
        public Guid ReportId { get; set; }
        public string ReportName { get; set; }
        public string CaseName { get; set; }
        public string Name { get; set; }
        public string FilePath { get; set; }
        public string CoverLetterPath { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}

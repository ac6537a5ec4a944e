/*
 * Uploaded reports, the cases cut from them and passenger documents. A Report is one uploaded file
 * read with a police template and split into Cases. Each Case keeps its extracted values and
 * passengers as JSON strings and tracks processing, verification, qualification and finalization.
 * Passenger rows hold the per-passenger documents made for a case.
 */
using DataLayer.Configurations;
using EzPrms.Configurations;
using EzPrms.Models.Utils;

namespace EzPrms.Models
{
    public class Report
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string FilePath { get; set; }
        public Guid PoliceTemplateId { get; set; }
        public PoliceTemplate PoliceTemplate { get; set; }
        public Guid UserId { get; set; }
        public User User { get; set; }
        public DateTime ReportDate { get; set; }
        public int TotalPages { get; set; }
        public int TotalCases { get; set; }
        /// <summary>
        /// Counts split by case extraction method, the same split as Case.CaseExtractionMethod.
        /// </summary>
        public int ExtractedAutomatically { get; set; }
        public int ExtractedManually { get; set; }
        public bool IsDownloadable { get; set; }
        public string BulkFilePath { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public List<Case> Cases { get; set; } = new();
    }

    public class Case
    {
        public Guid Id { get; set; }
        public Guid ReportId { get; set; }
        public Report Report { get; set; }
        public string CaseName { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// A string, so page sets are not limited to one numeric range.
        /// </summary>
        public string Pages { get; set; }
        public string CaseNo { get; set; }
        public string ClientName { get; set; }
        public string CaseType { get; set; }
        // JSON object: placeholder name -> value.
        public string ExtractedData { get; set; } = "{}";
        // JSON array of passengers.
        public string ExtraData { get; set; } = "[]";
        /// <summary>
        /// Defaults to Automatic, the enum's 0 value.
        /// </summary>
        public CaseExtractionMethod CaseExtractionMethod { get; set; }
        /// <summary>
        /// Defaults to true, so a new case counts as processing until something sets it false.
        /// </summary>
        public bool IsProcessing { get; set; } = true;
        public bool IsVerified { get; set; }
        /// <summary>
        /// Only the id is stored, with no navigation to the user.
        /// </summary>
        public Guid? VerifiedBy { get; set; }
        /// <summary>
        /// Null until a status is set, since the enum has no 0 member.
        /// </summary>
        public QualificationStatuses? QualificationStatus { get; set; }
        public string QualificationMessage { get; set; }
        public Guid? QualifiedBy { get; set; }
        public bool IsConverted { get; set; }
        /// <summary>
        /// Defaults to NotFinalized (0).
        /// </summary>
        public CaseFinalizationEnum Status { get; set; }
        public DateTime? FinalizedAt { get; set; }
        public string TemplateNames { get; set; }
        public string MarketingLibraryPaths { get; set; }
        public string FinalizedDocumentPath { get; set; }
        public string CoverTempaltePath { get; set; }
        public bool IsDownloadable { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    // A finalized document made for one passenger of a case.
    public class Passenger
    {
        public Guid Id { get; set; }
        public Guid CaseId { get; set; }
        public Case Case { get; set; }
        public string Name { get; set; }
        public string FilePath { get; set; }
        public string CoverLetterPath { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}

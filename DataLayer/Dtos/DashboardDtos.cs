/*
 * Counters and time series for dashboards. GlobalDashboardDto holds one set of totals covering
 * files, pages, extraction method, verification, qualification, finalization and template counts,
 * plus per-date series for uploads and qualifications. ViewDashboardStats nests those totals
 * inside the admin view, together with subscriber counts and per-subscriber, per-country and
 * per-month revenue breakdowns. UpdateReportDto carries an Id and a new Title, the same two fields
 * DashboardReport has.
 */
namespace DataLayer.Dtos.Dashboard
{
    public class GlobalDashboardDto
    {
        public int UploadedFiles { get; set; }
        public int TotalPages { get; set; }
        public int ExtractedAutomatically { get; set; }
        public int ExtractedManually { get; set; }
        public int UploadedCasesCount { get; set; }
        public int VerifiedCases { get; set; }
        public int UnVerifiedCases { get; set; }
        public int Qualified { get; set; }
        public int UnQualified { get; set; }
        public int StandBy { get; set; }
        public int FinalizedDocumentCount { get; set; }
        public int Converted { get; set; }
        public int PoliceReportsCount { get; set; }
        public int CoverTemplateCount { get; set; }
        public int MarketingLibraryCount { get; set; }
        /// <summary>
        /// Neither list is initialized, so both are null unless filled, unlike the lists in
        /// ViewDashboardStats, which start empty.
        /// </summary>
        public List<MonthlyReportDto> MonthlyReport { get; set; }
        public List<QualificationDto> Qualification { get; set; }
    }

    public class MonthlyReportDto
    {
        /// <summary>
        /// Each entry is one point in time with its counts, so a chart takes one point per item.
        /// </summary>
        public DateTime DateTime { get; set; }
        public int FilesCounts { get; set; }
        public int FinalizedCounts { get; set; }
        public int ConvertedCounts { get; set; }
    }

    public class QualificationDto
    {
        public DateTime DateTime { get; set; }
        public int QualifiedCounts { get; set; }
        public int UnQualifiedCounts { get; set; }
        public int StandByCounts { get; set; }
    }
}

namespace DataLayer.Dtos.AdminDtos
{
    public class ViewDashboardStats
    {
        public int ActiveSubscribers { get; set; }
        public int BlockedSubscribers { get; set; }
        public int ExpiredSubscribers { get; set; }
        public int RenewedSubscribers { get; set; }
        /// <summary>
        /// Reuses the user dashboard totals unchanged for the admin view.
        /// </summary>
        public DataLayer.Dtos.Dashboard.GlobalDashboardDto DashboardDataCounts { get; set; }
        public List<DataLayer.Dtos.AdminDtos.DashboardDto.ViewSubscriberStats> subscriberStats { get; set; } = new();
        public List<DataLayer.Dtos.AdminDtos.DashboardDto.ViewCountryStats> countryStats { get; set; } = new();
        public List<DataLayer.Dtos.AdminDtos.DashboardDto.ViewRevenueStats> revenueStats { get; set; } = new();
    }
}

namespace DataLayer.Dtos.AdminDtos.DashboardDto
{
    public class ViewSubscriberStats
    {
        public Guid UserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int PoliceTemplateCount { get; set; }
        public int CoverTemplateCount { get; set; }
        public int MarketingLibraryCount { get; set; }
        public int FinalizedDocumentsCount { get; set; }
    }

    public class ViewCountryStats
    {
        public string Country { get; set; }
        public int UserCount { get; set; }
    }

    public class ViewRevenueStats
    {
        /// <summary>
        /// The month is a string and the year a separate int, so ordering entries chronologically
        /// needs both fields.
        /// </summary>
        public string Month { get; set; }
        public int Year { get; set; }
        /// <summary>
        /// Decimal, matching Package.Price and Payment.Amount.
        /// </summary>
        public decimal ExpectedRevenue { get; set; }
        public decimal ActualRevenue { get; set; }
    }

    public class UpdateReportDto
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
    }
}

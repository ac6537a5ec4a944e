/*
 * Status and kind enumerations shared across the data layer: user, qualification and staff states,
 * case finalization and extraction method, and the report sections a dashboard report can hold.
 */
namespace EzPrms.Configurations
{
    public enum UserStatuses
    {
        Unverified = 0,
        Verified = 1,
        Blocked = 2
    }

    /// <summary>
    /// Starts at 1, so the default value 0 matches no member; Case stores this status as nullable
    /// instead.
    /// </summary>
    public enum QualificationStatuses
    {
        Qualified = 1,
        Unqualified = 2,
        StandBy = 3
    }

    public enum StaffStatus
    {
        Active = 1,
        Inactive = 2
    }
}

namespace EzPrms.Models.Utils
{
    public enum CaseFinalizationEnum
    {
        NotFinalized = 0,
        Finalized = 1
    }
}

namespace DataLayer.Configurations
{
    public enum CaseExtractionMethod
    {
        Automatic = 0,
        Manual = 1
    }
}

namespace DataLayer.Enums
{
    public enum ReportTypes
    {
        Dashboard,
        Kpis,
        Stats,
        FirmStats,
        Users,
        FirmUsersByCountry,
        Revenue,
        MonthlyReport,
        TimeframeReport,
        Qualification,
        Qualifications
    }
}

/*
 * Turns a frame name and optional dates into a half-open UTC day range, then applies it to one
 * query builder per entity over a given set of user ids. userIds arrives as an IQueryable, so each
 * membership test is translated into the SQL of the query that uses it rather than run in memory.
 * The Start and End from Frame are passed unchanged to every builder, so all counts share one set
 * of bounds. CountAsync runs the counts one after another on the single context, then loads
 * creation and finalization dates to build two per-day series in memory.
 */
using DataLayer.Dtos.Dashboard;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using EzPrms.Models.Utils;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.DashboardRepo
{
    // The dashboard counts, shared by the user dashboard (one user's data) and the admin dashboard
    // (all firms, or one firm with its staff): the same computation over a different set of users.
    internal static class DashboardCounts
    {
        // The frame as [Start, End) in UTC days; a null bound is open. "week" is the last 7 days,
        // "month" the last 30 days (not the calendar month), "year" the last 365 days, all ending
        // today; "custom" runs from the day of `from` through the day of `to`; anything else is all
        // time.
        public static (DateTime? Start, DateTime? End) Frame(string type, DateTime? from, DateTime? to)
        {
            // If today is day D in UTC, this is midnight starting D+1 and is the exclusive end.
            // "week" then starts at D-6, so D-6 through D gives seven whole days, today included.
            var tomorrow = DateTime.UtcNow.Date.AddDays(1);
            // A null type makes the switch value null and falls to all time. Surrounding spaces
            // and letter case are ignored, so " Week " matches "week".
            switch (type?.Trim().ToLower())
            {
                case "week": return (tomorrow.AddDays(-7), tomorrow);
                case "month": return (tomorrow.AddDays(-30), tomorrow);
                case "year": return (tomorrow.AddDays(-365), tomorrow);
                // A null from leaves the start open and a null to leaves the end open. Only the
                // date part of from is kept. to's whole day is included: a to of day D at 15:00
                // gives an end of D+1 at 00:00. A from later than to gives an empty range, so
                // every count is zero.
                case "custom": return (from?.Date, to?.Date.AddDays(1));
                // For any other type, from and to are ignored even when supplied.
                default: return (null, null);
            }
        }

        // The rows of the given users that fall in the frame.
        public static IQueryable<Report> Reports(PrmsDbContext context, IQueryable<Guid> userIds, DateTime? start, DateTime? end)
        {
            var query = context.Reports.Where(r => userIds.Contains(r.UserId));
            if (start.HasValue) query = query.Where(r => r.CreatedAt >= start.Value);
            if (end.HasValue) query = query.Where(r => r.CreatedAt < end.Value);
            return query;
        }

        public static IQueryable<Case> Cases(PrmsDbContext context, IQueryable<Guid> userIds, DateTime? start, DateTime? end)
        {
            // A case belongs to a user through its Report's UserId, but the frame is tested on the
            // case's own CreatedAt.
            var query = context.Cases.Where(c => userIds.Contains(c.Report.UserId));
            if (start.HasValue) query = query.Where(c => c.CreatedAt >= start.Value);
            if (end.HasValue) query = query.Where(c => c.CreatedAt < end.Value);
            return query;
        }

        // Finalized cases count on the day they were finalized.
        public static IQueryable<Case> FinalizedCases(PrmsDbContext context, IQueryable<Guid> userIds, DateTime? start, DateTime? end)
        {
            var query = context.Cases.Where(c => userIds.Contains(c.Report.UserId) && c.Status == CaseFinalizationEnum.Finalized);
            // A finalized case with no FinalizedAt is dated by its CreatedAt.
            if (start.HasValue) query = query.Where(c => (c.FinalizedAt ?? c.CreatedAt) >= start.Value);
            if (end.HasValue) query = query.Where(c => (c.FinalizedAt ?? c.CreatedAt) < end.Value);
            return query;
        }

        public static IQueryable<PoliceTemplate> PoliceTemplates(PrmsDbContext context, IQueryable<Guid> userIds, DateTime? start, DateTime? end)
        {
            var query = context.PoliceTemplates.Where(t => userIds.Contains(t.UserId));
            if (start.HasValue) query = query.Where(t => t.CreatedAt >= start.Value);
            if (end.HasValue) query = query.Where(t => t.CreatedAt < end.Value);
            return query;
        }

        public static IQueryable<CoverTemplate> CoverTemplates(PrmsDbContext context, IQueryable<Guid> userIds, DateTime? start, DateTime? end)
        {
            var query = context.CoverTemplates.Where(t => userIds.Contains(t.UserId));
            if (start.HasValue) query = query.Where(t => t.CreatedAt >= start.Value);
            if (end.HasValue) query = query.Where(t => t.CreatedAt < end.Value);
            return query;
        }

        public static IQueryable<MarketingLibrary> MarketingLibraries(PrmsDbContext context, IQueryable<Guid> userIds, DateTime? start, DateTime? end)
        {
            var query = context.MarketingLibraries.Where(m => userIds.Contains(m.UserId));
            if (start.HasValue) query = query.Where(m => m.CreatedAt >= start.Value);
            if (end.HasValue) query = query.Where(m => m.CreatedAt < end.Value);
            return query;
        }

        // The counts over the given users' data in the frame, with the per-day series.
        public static async Task<GlobalDashboardDto> CountAsync(PrmsDbContext context, IQueryable<Guid> userIds, DateTime? start, DateTime? end)
        {
            // These are only query definitions. Each count or sum below sends its own SQL query:
            // fifteen in total, awaited one at a time because a DbContext runs one operation at a
            // time.
            var reports = Reports(context, userIds, start, end);
            var cases = Cases(context, userIds, start, end);
            var finalized = FinalizedCases(context, userIds, start, end);

            var dto = new GlobalDashboardDto
            {
                UploadedFiles = await reports.CountAsync(),
                TotalPages = await reports.SumAsync(r => r.TotalPages),
                ExtractedAutomatically = await reports.SumAsync(r => r.ExtractedAutomatically),
                ExtractedManually = await reports.SumAsync(r => r.ExtractedManually),
                UploadedCasesCount = await cases.CountAsync(),
                VerifiedCases = await cases.CountAsync(c => c.IsVerified),
                UnVerifiedCases = await cases.CountAsync(c => !c.IsVerified),
                Qualified = await cases.CountAsync(c => c.QualificationStatus == QualificationStatuses.Qualified),
                UnQualified = await cases.CountAsync(c => c.QualificationStatus == QualificationStatuses.Unqualified),
                StandBy = await cases.CountAsync(c => c.QualificationStatus == QualificationStatuses.StandBy),
                FinalizedDocumentCount = await finalized.CountAsync(),
                Converted = await cases.CountAsync(c => c.IsConverted),
                PoliceReportsCount = await PoliceTemplates(context, userIds, start, end).CountAsync(),
                CoverTemplateCount = await CoverTemplates(context, userIds, start, end).CountAsync(),
                MarketingLibraryCount = await MarketingLibraries(context, userIds, start, end).CountAsync()
            };

            // The per-day series: the days of the frame; an open bound takes the span of the data.
            var fileDays = await reports.Select(r => r.CreatedAt).ToListAsync();
            // All matching dates are brought into memory, and grouping by day happens below in C#.
            var finalizedDays = await finalized.Select(c => c.FinalizedAt ?? c.CreatedAt).ToListAsync();
            // Only cases that are converted or have a qualification status are loaded, since other
            // cases add nothing to either series.
            var caseDays = await cases.Where(c => c.IsConverted || c.QualificationStatus != null)
                .Select(c => new { c.CreatedAt, c.IsConverted, c.QualificationStatus })
                .ToListAsync();

            // Converted and qualification counts are placed on a case's creation day, not on the
            // day it was converted or qualified.
            var dataDays = fileDays.Concat(finalizedDays).Concat(caseDays.Select(c => c.CreatedAt)).Select(d => d.Date).ToList();
            // With a week frame, first is D-6 and last is end minus one day, D, giving seven
            // entries. With an all-time frame and data on days A and B, the series runs from A to
            // B, and empty days between get zeros. With no bound and no data, both series stay
            // empty.
            var first = start ?? (dataDays.Count > 0 ? dataDays.Min() : (DateTime?)null);
            // If end is given but there is no data and no start, first stays null and no series is
            // built.
            var last = end?.AddDays(-1) ?? (dataDays.Count > 0 ? dataDays.Max() : (DateTime?)null);

            var files = fileDays.GroupBy(d => d.Date).ToDictionary(g => g.Key, g => g.Count());
            var finalizedPerDay = finalizedDays.GroupBy(d => d.Date).ToDictionary(g => g.Key, g => g.Count());
            // A lookup returns an empty sequence for a day with no cases, so casesPerDay[day] does
            // not throw where a dictionary indexer would.
            var casesPerDay = caseDays.ToLookup(c => c.CreatedAt.Date);

            dto.MonthlyReport = new List<MonthlyReportDto>();
            dto.Qualification = new List<QualificationDto>();
            if (first.HasValue && last.HasValue)
            {
                // The loop includes last; when first is after last, it runs zero times.
                for (var day = first.Value.Date; day <= last.Value.Date; day = day.AddDays(1))
                {
                    var dayCases = casesPerDay[day];
                    dto.MonthlyReport.Add(new MonthlyReportDto
                    {
                        DateTime = day,
                        FilesCounts = files.GetValueOrDefault(day),
                        FinalizedCounts = finalizedPerDay.GetValueOrDefault(day),
                        ConvertedCounts = dayCases.Count(c => c.IsConverted)
                    });
                    dto.Qualification.Add(new QualificationDto
                    {
                        DateTime = day,
                        QualifiedCounts = dayCases.Count(c => c.QualificationStatus == QualificationStatuses.Qualified),
                        UnQualifiedCounts = dayCases.Count(c => c.QualificationStatus == QualificationStatuses.Unqualified),
                        StandByCounts = dayCases.Count(c => c.QualificationStatus == QualificationStatuses.StandBy)
                    });
                }
            }
            // MonthlyReport and Qualification are always set, as empty lists when no days are
            // produced.
            return dto;
        }
    }
}

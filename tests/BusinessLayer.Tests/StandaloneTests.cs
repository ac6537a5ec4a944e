/*
 * Exercises three services that run without a database: password hashing and verifying, chart
 * rendering to image bytes, and the API response wrapper. The chart test pairs each rendered chart
 * with an expected width by array position, decodes the bytes with SkiaSharp and checks the width.
 */
using BusinessLayer.ApiResponses;
using BusinessLayer.Services.AuthServices;
using BusinessLayer.Services.ReportServices;
using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.Dtos.Dashboard;
using Xunit;

namespace BusinessLayer.Tests
{
    // Jobs that need no data layer.
    public class StandaloneTests
    {
        // Hashes are salted; a password stored encrypted before hashing still verifies.
        [Fact]
        public void PasswordHashesVerify()
        {
            var hash = PasswordConfigurations.Hash("S3cret!");
            // Two hashes of the same password differ, so Verify cannot just rehash and compare
            // strings; it must work from the stored value alone.
            Assert.NotEqual(hash, PasswordConfigurations.Hash("S3cret!"));
            // The wrong-password case keeps a Verify that returns true for anything from passing.
            Assert.True(PasswordConfigurations.Verify("S3cret!", hash) && !PasswordConfigurations.Verify("Other1!", hash));
            var encrypted = PasswordConfigurations.Encrypt("S3cret!");
            Assert.True(PasswordConfigurations.Verify("S3cret!", encrypted) && !PasswordConfigurations.Verify("Other1!", encrypted));
        }

        // The revenue and qualification charts come as BMP (ScottPlot's default format), the
        // others as PNG; both decode to the size the chart asks for.
        [Fact]
        public void ChartsAreImages()
        {
            // Three consecutive days from today give the timeline and qualification charts more
            // than one point each.
            var days = Enumerable.Range(0, 3).Select(i => DateTime.Today.AddDays(i)).ToList();
            var charts = new[]
            {
                new FirmStatsService().GenerateFirmStatsChart(new List<ViewSubscriberStats>
                {
                    new() { FirstName = "Ann", LastName = "Lee", PoliceTemplateCount = 2, CoverTemplateCount = 1, MarketingLibraryCount = 3, FinalizedDocumentsCount = 4 }
                }),
                new FirmUsersService().GenerateFirmUsersChart(new List<ViewCountryStats> { new() { Country = "USA", UserCount = 3 } }),
                new FirmUsersService().GenerateTimelineChart(days.Select(d => new MonthlyReportDto { DateTime = d, FilesCounts = 1, FinalizedCounts = 2, ConvertedCounts = 1 }).ToList()),
                new RevenueChartService().GenerateRevenueChart(new List<ViewRevenueStats> { new() { Month = "Jan", Year = 2026, ExpectedRevenue = 100, ActualRevenue = 80 } }),
                new RevenueChartService().GenerateQualificationChart(days.Select(d => new QualificationDto { DateTime = d, QualifiedCounts = 2, UnQualifiedCounts = 1, StandByCounts = 1 }).ToList())
            };
            // widths[i] belongs to charts[i] by position, so reordering or adding charts needs the
            // same change here: 400 for the firm and timeline charts, 800 for revenue and
            // qualification.
            var widths = new[] { 400, 400, 400, 800, 800 };
            for (int i = 0; i < charts.Length; i++)
            {
                // Decode returns null for bytes it cannot read, so a chart that is not a valid
                // image fails at bitmap.Width.
                using var bitmap = SkiaSharp.SKBitmap.Decode(charts[i]);
                Assert.Equal(widths[i], bitmap.Width);
            }
        }

        [Fact]
        public void ApiResponseCarriesMessageAndData()
        {
            var api = new ApiResponse();
            var ok = api.response("Done.", 42);
            var error = api.errorResponse("Failed.", null);
            // Values are read by reflection, so the test is bound to the lowercase property names
            // message and data.
            Assert.Equal("Done.", ok.GetType().GetProperty("message").GetValue(ok));
            Assert.Equal(42, ok.GetType().GetProperty("data").GetValue(ok));
            Assert.Equal("Failed.", error.GetType().GetProperty("message").GetValue(error));
            // The error response must still have a data property, since a missing one would make
            // GetProperty return null and GetValue throw.
            Assert.Null(error.GetType().GetProperty("data").GetValue(error));
        }
    }
}

/*
 * Exercises report upload, case splitting, review, passengers, manual cases and search from start
 * to finish against the shared running host. Each test makes a fresh user and a police template
 * with three placeholder boxes, uploads the three-page report from ReportPdf and waits for the
 * split case PDFs to appear in storage. It then checks database rows read through ReportAsync and
 * service answers read as JSON through Json. Since every test works under its own new user, checks
 * filtered by user id do not see data from other tests sharing the database.
 */
using BusinessLayer.Services.FileServices;
using BusinessLayer.Services.PlaceHolderServices;
using BusinessLayer.Services.PoliceTempalteServices;
using BusinessLayer.Services.SearchCaseServices;
using DataLayer.Configurations;
using DataLayer.Dtos.CaseDtos;
using DataLayer.Dtos.FileDto;
using DataLayer.Dtos.PlaceHolderDto;
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Dtos.ReportDto;
using DataLayer.Utils;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BusinessLayer.Tests
{
    [Collection("app")]
    public class CaseTests
    {
        private readonly AppFixture _app;
        public CaseTests(AppFixture app) => _app = app;

        // Two cases: pages 1-2 and page 3, each with a name, case number and accident date at the
        // template's boxes on its first page.
        private static byte[] ReportPdf() => AppFixture.MakePdf(3,
            (1, 400, 30, "Page 1 of 2"), (1, 72, 100, "JOHN SMITH"), (1, 72, 150, "CN-1001"), (1, 72, 200, "2023-03-12"),
            (2, 400, 30, "Page 2 of 2"),
            (3, 400, 30, "Page 1 of 1"), (3, 72, 100, "mary jones"), (3, 72, 150, "CN-1002"), (3, 72, 200, "2023-07-01"));

        /// <summary>
        /// The boxes cover tops 100, 150 and 200 on a 612 by 792 canvas, which matches where
        /// ReportPdf draws the name, case number and date. pageNo picks the case page the boxes sit
        /// on; 2 is used to make extraction fail on the one-page case.
        /// </summary>
        private async Task<(User User, Guid TemplateId)> UserWithTemplateAsync(int pageNo = 1)
        {
            // A new email on each call keeps users distinct in the shared database.
            var user = await _app.CreateUserAsync($"case-{Guid.NewGuid():N}@prms.test", "Secret1!");
            using var scope = _app.NewScope();
            var placeHolders = scope.ServiceProvider.GetRequiredService<IPlaceHolderService>();
            // The template file is a blank one-page letter PDF; only the coordinates matter for
            // extraction.
            var dto = new CreatePoliceTemplateDto { Name = "Crash report", PoliceTemplate = AppFixture.FormFile(AppFixture.MakePdf(1), "template.pdf") };
            // Worked boxes: Y from 94 to 108, 144 to 158 and 194 to 208; X from 60 to 300 covers
            // text drawn at X 72.
            double top = 100;
            foreach (var name in new[] { "Name", "Case No", "Accident Date" })
            {
                // The created placeholder comes back as the answer's Data.
                var placeHolder = (PlaceHolder)(await placeHolders.CreatePlaceHolder(new CreatePlaceHolderDto { Name = name }, user.Id)).Data;
                dto.Coordinates.Add(new CoordinateDto { PageNo = pageNo, X1 = 60, Y1 = top - 6, X2 = 300, Y2 = top + 8, CanvasWidth = 612, CanvasHeight = 792, BoxWidth = 240, BoxHeight = 14, PlaceHolderId = placeHolder.Id });
                top += 50;
            }
            var template = await scope.ServiceProvider.GetRequiredService<IPoliceTemplateService>().UploadPoliceTemplate(dto, "logos", "police-templates", user.Id);
            // The template's id is read from the answer's Data.
            return (user, ((PoliceTemplate)template.Data).Id);
        }

        // Uploads the report and waits until every case PDF is in storage.
        private async Task<Guid> UploadAsync(User user, Guid templateId)
        {
            using var scope = _app.NewScope();
            // A unique file name keeps the stored keys of repeated uploads apart.
            var dto = new UploadReportDto { PoliceTemplateId = templateId, Report = AppFixture.FormFile(ReportPdf(), $"report-{Guid.NewGuid():N}.pdf") };
            var result = await scope.ServiceProvider.GetRequiredService<IReportService>().UploadReport(dto, "reports", user.Id);
            Assert.Equal(200, result.StatusCode);
            // Reads the case file paths from the dto after the call and polls each one until
            // StoredPdfPages stops returning null.
            foreach (var c in dto.uploadCaseDtos)
            {
                await AppFixture.WaitUntil(async () => await _app.StoredPdfPages(c.FilePath) != null);
            }
            // The answer's Data holds the new report's id.
            return (Guid)result.Data;
        }

        private async Task<Report> ReportAsync(Guid reportId)
        {
            using var scope = _app.NewScope();
            // AsNoTracking makes each read reflect the database as it is now. Cases are ordered by
            // their Pages string, so "1-2" comes before "3-3" and index 0 is the first case. A
            // deleted report gives null.
            return await scope.ServiceProvider.GetRequiredService<PrmsDbContext>().Reports.AsNoTracking().Include(r => r.Cases.OrderBy(c => c.Pages)).FirstOrDefaultAsync(r => r.Id == reportId);
        }

        /// <summary>
        /// Serialises whatever Data holds, so tests can read fields by name whatever its type.
        /// </summary>
        private static JObject Json(ResponseType result) => JObject.FromObject(result.Data);

        [Fact]
        public async Task UploadSplitsReportIntoStoredCases()
        {
            var (user, templateId) = await UserWithTemplateAsync();
            var report = await ReportAsync(await UploadAsync(user, templateId));
            Assert.Equal((3, 2, 2, user.Id, templateId), (report.TotalPages, report.TotalCases, report.ExtractedAutomatically, report.UserId, report.PoliceTemplateId));
            Assert.StartsWith("reports/report-", report.FilePath);
            var cases = report.Cases;
            // Expected ranges follow the page marks: "Page 1 of 2" on page 1 opens a two-page
            // case, and "Page 1 of 1" on page 3 opens a one-page case.
            Assert.Equal(new[] { "1-2", "3-3" }, cases.Select(c => c.Pages));
            // The drawn "JOHN SMITH" and "mary jones" are expected back in title case; Trim allows
            // for padding in the extracted text.
            Assert.Equal(new[] { "John Smith", "Mary Jones" }, cases.Select(c => c.ClientName.Trim()));
            Assert.Equal(new[] { "CN-1001", "CN-1002" }, cases.Select(c => c.CaseNo.Trim()));
            // ExtractedData is JSON keyed by placeholder name.
            Assert.Equal("2023-07-01", JObject.Parse(cases[1].ExtractedData)["Accident Date"].ToString().Trim());
            Assert.All(cases, c => Assert.Equal(("[]", CaseExtractionMethod.Automatic, false), (c.ExtraData, c.CaseExtractionMethod, c.IsProcessing)));
            Assert.Equal(2, (await _app.StoredPdfPages(cases[0].FilePath)).Length);
            Assert.Single(await _app.StoredPdfPages(cases[1].FilePath));

            // Two more uploads at once take Python in turn, each starting it again.
            foreach (var id in await Task.WhenAll(UploadAsync(user, templateId), UploadAsync(user, templateId)))
                Assert.Equal(new[] { "CN-1001", "CN-1002" }, (await ReportAsync(id)).Cases.Select(c => c.CaseNo.Trim()));

            using var scope = _app.NewScope();
            // A template id that does not exist is answered with 404.
            var missing = await scope.ServiceProvider.GetRequiredService<IReportService>().UploadReport(
                new UploadReportDto { PoliceTemplateId = Guid.NewGuid(), Report = AppFixture.FormFile(ReportPdf(), "r.pdf") }, "reports", user.Id);
            Assert.Equal(404, missing.StatusCode);

            // The one-page case has no page 2 for the template's boxes: the upload fails and stores no report.
            var (other, pageTwo) = await UserWithTemplateAsync(2);
            var failed = await scope.ServiceProvider.GetRequiredService<IReportService>().UploadReport(
                new UploadReportDto { PoliceTemplateId = pageTwo, Report = AppFixture.FormFile(ReportPdf(), "r.pdf") }, "reports", other.Id);
            Assert.Equal(500, failed.StatusCode);
            // No report row is left for the failing user.
            Assert.False(await scope.ServiceProvider.GetRequiredService<PrmsDbContext>().Reports.AnyAsync(r => r.UserId == other.Id));
        }

        [Fact]
        public async Task AvoidDropsCasesAndCancelDeletesReport()
        {
            var (user, templateId) = await UserWithTemplateAsync();
            var reportId = await UploadAsync(user, templateId);
            var cases = (await ReportAsync(reportId)).Cases;
            var other = await _app.CreateUserAsync($"case-{Guid.NewGuid():N}@prms.test", "Secret1!");
            using var scope = _app.NewScope();
            var reports = scope.ServiceProvider.GetRequiredService<IReportService>();

            var avoid = new AvoidReportDto { ReportId = reportId, CaseIds = { cases[0].Id } };
            // Another user's id gets 404 even though the report exists.
            Assert.Equal(404, (await reports.Avoid(avoid, other.Id)).StatusCode);
            Assert.Equal(200, (await reports.Avoid(avoid, user.Id)).StatusCode);
            var report = await ReportAsync(reportId);
            Assert.Equal(new[] { cases[1].Id }, report.Cases.Select(c => c.Id));
            // Totals are expected to be recounted after the drop: one case left, extracted
            // automatically.
            Assert.Equal((1, 1), (report.TotalCases, report.ExtractedAutomatically));

            // Cancel removes the report together with its cases; a second cancel then finds
            // nothing and answers 404.
            Assert.Equal(200, (await reports.Cancel(reportId)).StatusCode);
            Assert.Null(await ReportAsync(reportId));
            Assert.False(await scope.ServiceProvider.GetRequiredService<PrmsDbContext>().Cases.AnyAsync(c => c.ReportId == reportId));
            Assert.Equal(404, (await reports.Cancel(reportId)).StatusCode);
        }

        [Fact]
        public async Task FilesListFiltersByFieldAndUploadDate()
        {
            var (user, templateId) = await UserWithTemplateAsync();
            var report = await ReportAsync(await UploadAsync(user, templateId));
            using var scope = _app.NewScope();
            var files = scope.ServiceProvider.GetRequiredService<IFileService>();
            // Page 0 with size 10; filterBy picks the field the query is matched against, and the
            // checks below show "reports/" matches under 2 but not under 1.
            async Task<JArray> Items(string query, int filterBy, string from = "", string to = "") =>
                (JArray)Json(await files.GetAllFiles(user.Id, 0, 10, query, filterBy, from, to))["items"];

            var all = await Items("", 0);
            Assert.Equal((report.Id, 2), ((Guid)all.Single()["Id"], (int)all.Single()["TotalCases"]));
            // An upper-cased prefix of the name still matches, so matching ignores case.
            Assert.Single(await Items(report.Name.Substring(0, 20).ToUpper(), 0));
            Assert.Empty(await Items("reports/", 1));
            Assert.Single(await Items("reports/", 2));
            var today = DateTime.UtcNow.Date;
            // Dates use yyyy-MM-dd and an empty string means no bound. With from and to both set
            // to today, today's upload is found; a from of tomorrow or a to of yesterday excludes
            // it.
            Assert.Single(await Items("", 0, today.ToString("yyyy-MM-dd"), today.ToString("yyyy-MM-dd")));
            Assert.Empty(await Items("", 0, today.AddDays(1).ToString("yyyy-MM-dd")));
            Assert.Empty(await Items("", 0, "", today.AddDays(-1).ToString("yyyy-MM-dd")));
        }

        [Fact]
        public async Task ReportViewsPageCasesAndOfferPlaceholdersAndPdf()
        {
            var (user, templateId) = await UserWithTemplateAsync();
            var reportId = await UploadAsync(user, templateId);
            using var scope = _app.NewScope();
            var files = scope.ServiceProvider.GetRequiredService<IFileService>();

            // Page 1 with size 1 holds only the second case, while totalCount still counts both.
            var view = Json(await files.ViewReportById(reportId, 1, 1));
            Assert.Equal(reportId, (Guid)view["report"]["Id"]);
            Assert.Equal((2, "3-3"), ((int)view["cases"]["totalCount"], (string)view["cases"]["items"].Single()["Pages"]));

            var forNew = Json(await files.ViewReportForNewCaseById(reportId));
            Assert.Equal(3, (int)forNew["TotalPages"]);
            // Sorted, because the placeholders may come back in any order.
            Assert.Equal(new[] { "Accident Date", "Case No", "Name" }, forNew["PlaceHolders"].Select(p => (string)p["Name"]).Order());
            Assert.Equal(3, (await _app.StoredPdfPages((string)forNew["Link"])).Length);

            // Unknown report ids are answered with 404 by both views.
            Assert.Equal(404, (await files.ViewReportById(Guid.NewGuid(), 0, 10)).StatusCode);
            Assert.Equal(404, (await files.ViewReportForNewCaseById(Guid.NewGuid())).StatusCode);
        }

        [Fact]
        public async Task CaseReviewSetsDetailsTypeVerificationQualificationAndConversion()
        {
            var (user, templateId) = await UserWithTemplateAsync();
            var caseId = (await ReportAsync(await UploadAsync(user, templateId))).Cases[0].Id;
            using var scope = _app.NewScope();
            var files = scope.ServiceProvider.GetRequiredService<IFileService>();

            // Details are keyed by placeholder name; Name and Case No are expected to land in
            // ClientName and CaseNo.
            var details = new JObject { ["Name"] = "Jane Roe", ["Case No"] = "CN-77", ["Accident Date"] = "2023-01-02" };
            Assert.Equal(200, (await files.UpdateCaseDetails(caseId, details)).StatusCode);
            Assert.Equal(200, (await files.UpdateCaseType(caseId, new UpdateCaseTypeDto { CaseType = "Auto" })).StatusCode);
            Assert.Equal(200, (await files.VerifyCase(caseId, user.Id)).StatusCode);
            // The StandBy message is checked, and UpdateQualification below then replaces both
            // status and message.
            Assert.Equal(200, (await files.QualifyCase(caseId, QualificationStatuses.StandBy, user.Id, "waiting")).StatusCode);
            Assert.Equal("waiting", (string)Json(await files.ViewCaseById(caseId))["QualificationMessage"]);
            Assert.Equal(200, (await files.UpdateQualification(caseId, new UpdateQualificationDto { Status = QualificationStatuses.Qualified, Message = "ok" }, user.Id)).StatusCode);
            Assert.Equal(200, (await files.ConvertCase(caseId)).StatusCode);

            var view = Json(await files.ViewCaseById(caseId));
            Assert.Equal(("Jane Roe", "CN-77", "2023-01-02", "Auto"), ((string)view["ClientName"], (string)view["CaseNo"], (string)view["ExtractedData"]["Accident Date"], (string)view["CaseType"]));
            Assert.Equal((true, user.Id, true), ((bool)view["IsVerified"], (Guid)view["VerifiedBy"], (bool)view["IsConverted"]));
            Assert.Equal(((int)QualificationStatuses.Qualified, "ok", user.Id), ((int)view["QualificationStatus"], (string)view["QualificationMessage"], (Guid)view["QualifiedBy"]));
            // The first case covers pages 1-2, so its PDF has two pages.
            Assert.Equal(2, (await _app.StoredPdfPages((string)view["Link"])).Length);

            var unknown = Guid.NewGuid();
            // Each call is awaited in turn against the same unknown id, and every one is expected
            // to answer 404.
            var answers = new[]
            {
                await files.ViewCaseById(unknown), await files.UpdateCaseDetails(unknown, details),
                await files.UpdateCaseType(unknown, new UpdateCaseTypeDto()), await files.VerifyCase(unknown, user.Id),
                await files.QualifyCase(unknown, QualificationStatuses.Qualified, user.Id, ""), await files.ConvertCase(unknown),
                await files.UpdateQualification(unknown, new UpdateQualificationDto(), user.Id),
                await files.AddNewPassenger(new AddNewPassengerDto { CaseId = unknown, Passenger = new JObject() })
            };
            Assert.All(answers, a => Assert.Equal(404, a.StatusCode));
        }

        [Fact]
        public async Task PassengersAreAddedUpdatedAndRemovedByIndex()
        {
            var (user, templateId) = await UserWithTemplateAsync();
            var caseId = (await ReportAsync(await UploadAsync(user, templateId))).Cases[0].Id;
            using var scope = _app.NewScope();
            var files = scope.ServiceProvider.GetRequiredService<IFileService>();

            Assert.Equal(200, (await files.AddNewPassenger(new AddNewPassengerDto { CaseId = caseId, Passenger = new JObject { ["Name"] = "Ann" } })).StatusCode);
            Assert.Equal(200, (await files.AddNewPassenger(new AddNewPassengerDto { CaseId = caseId, Passenger = new JObject { ["Name"] = "Bob" } })).StatusCode);
            // Indexes start at 0: after Ann and Bob, index 1 is Bob, who becomes Cid. Removing
            // index 0 then leaves only Cid, so index 1 is out of range and so is -1.
            Assert.Equal(200, (await files.UpdatePassenger(caseId, new UpdatePassengerDto { Index = 1, Passenger = new JObject { ["Name"] = "Cid" } })).StatusCode);
            Assert.Equal(200, (await files.RemovePassenger(caseId, new RemovePassengerDto { Index = 0 })).StatusCode);
            Assert.Equal(404, (await files.UpdatePassenger(caseId, new UpdatePassengerDto { Index = 1, Passenger = new JObject() })).StatusCode);
            Assert.Equal(404, (await files.RemovePassenger(caseId, new RemovePassengerDto { Index = -1 })).StatusCode);

            var passengers = Json(await files.ViewCaseById(caseId))["Passengers"];
            Assert.Equal(new[] { "Cid" }, passengers.Select(p => (string)p["Name"]));
        }

        [Fact]
        public async Task ManualCaseIsCutFromReportByJob()
        {
            var (user, templateId) = await UserWithTemplateAsync();
            var reportId = await UploadAsync(user, templateId);
            using var scope = _app.NewScope();
            // AddManualCase is given no user id; SignIn supplies the caller through the
            // HttpContext accessor of this same scope.
            _app.SignIn(scope.ServiceProvider, user);
            // Pages 2-3 overlap cases that already exist, and the upload is still expected to
            // succeed.
            var dto = new AddMannualCaseDto { reportId = reportId, StartPage = 2, EndPage = 3, caseData = new JObject { ["Name"] = "Manual Person", ["Case No"] = "CN-9" } };
            var result = await scope.ServiceProvider.GetRequiredService<IFileService>().AddManualCase(dto);
            Assert.Equal(200, result.StatusCode);
            var manual = (Case)result.Data;

            // The manual case's PDF is cut in the background, so this polls until IsProcessing
            // clears.
            await AppFixture.WaitUntil(async () => !(await ReportAsync(reportId)).Cases.Single(c => c.Id == manual.Id).IsProcessing);
            var report = await ReportAsync(reportId);
            var stored = report.Cases.Single(c => c.Id == manual.Id);
            Assert.Equal(("Manual Person", "CN-9", "2-3", CaseExtractionMethod.Manual), (stored.ClientName, stored.CaseNo, stored.Pages, stored.CaseExtractionMethod));
            // Three cases in total now, one of them extracted manually.
            Assert.Equal((3, 1), (report.TotalCases, report.ExtractedManually));
            Assert.Equal(2, (await _app.StoredPdfPages(stored.FilePath)).Length);
        }

        [Fact]
        public async Task SearchFiltersUsersCases()
        {
            var (user, templateId) = await UserWithTemplateAsync();
            var cases = (await ReportAsync(await UploadAsync(user, templateId))).Cases;
            using var scope = _app.NewScope();
            var files = scope.ServiceProvider.GetRequiredService<IFileService>();
            // Mary's case is qualified and John's is verified, so each filter below picks out a
            // single case.
            await files.QualifyCase(cases[1].Id, QualificationStatuses.Qualified, user.Id, "");
            await files.VerifyCase(cases[0].Id, user.Id);
            var search = scope.ServiceProvider.GetRequiredService<ISearchCaseService>();
            // Sorted, trimmed client names for one search. The argument after verification is
            // always null here.
            async Task<string[]> Names(string client = null, string from = null, string to = null, string qualification = null, string verification = null, string caseNo = null)
            {
                var items = (JArray)Json(await search.GetAllCases(user.Id, 0, 10, client, from, to, qualification, verification, null, caseNo))["items"];
                return items.Select(i => ((string)i["ClientName"]).Trim()).Order().ToArray();
            }

            Assert.Equal(new[] { "John Smith", "Mary Jones" }, await Names());
            // A "JOHN" client filter finds "John Smith", and AccidentDate comes from the extracted
            // date.
            var john = (JArray)Json(await search.GetAllCases(user.Id, 0, 10, "JOHN", null, null, null, null, null, null))["items"];
            Assert.Equal("2023-03-12", (string)john.Single()["AccidentDate"]);
            Assert.Equal(new[] { "Mary Jones" }, await Names(caseNo: "cn-1002"));
            Assert.Equal(new[] { "Mary Jones" }, await Names(qualification: "Qualified"));
            Assert.Equal(new[] { "John Smith" }, await Names(verification: "verified"));
            Assert.Equal(new[] { "Mary Jones" }, await Names(verification: "unverified"));
            // The date bounds filter on the accident date: a to of 2023-03-12 still includes
            // John's 2023-03-12, while a from of 2023-03-13 leaves only Mary. Filters combine, so
            // john plus April finds nothing.
            Assert.Equal(new[] { "John Smith" }, await Names(from: "2023-03-01", to: "2023-03-12"));
            Assert.Equal(new[] { "Mary Jones" }, await Names(from: "2023-03-13"));
            Assert.Empty(await Names(client: "john", from: "2023-04-01"));
        }
    }
}

/*
 * Integration tests for case finalization, bulk finalization, downloads, exports and the
 * finalized-document lists, all driven through the services of the shared app fixture. Most tests
 * await one World that is built once and cached in a static Task: placeholders, templates with
 * boxes, a marketing document and a two-case report whose first case is finalized. Test PDFs are
 * drawn with text at fixed positions that the boxes enclose, so filled names and extracted fields
 * can be read back with StoredPdfPages, which returns null once a file is gone. Storage writes and
 * finalization run in the background, so the tests poll with WaitUntil before checking results.
 */
using System.Text;
using BusinessLayer.Services.CoverTemplateService;
using BusinessLayer.Services.DownloadServices;
using BusinessLayer.Services.FileServices;
using BusinessLayer.Services.FinalizedDocumentsServices;
using BusinessLayer.Services.MarketingLibraryServices;
using BusinessLayer.Services.PlaceHolderServices;
using BusinessLayer.Services.PoliceTempalteServices;
using DataLayer.Dtos.CaseDtos;
using DataLayer.Dtos.CoverTemplateDto;
using DataLayer.Dtos.DownloadDtos;
using DataLayer.Dtos.FileDto.FinalizeBulkDtos;
using DataLayer.Dtos.FileDto.FinalizeCaseDtos;
using DataLayer.Dtos.MarketingLibraryDto;
using DataLayer.Dtos.PlaceHolderDto;
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Dtos.ReportDto;
using DataLayer.Utils;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using EzPrms.Models.Utils;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BusinessLayer.Tests
{
    [Collection("app")]
    public class FinalizeTests
    {
        private readonly AppFixture _app;
        public FinalizeTests(AppFixture app) => _app = app;

        // Made once for the class through the services: a firm with "Name", "Summary" and "Header"
        // placeholders, a police template with their boxes on page 1 in that order, a cover template
        // with the name's coordinates, one with two name boxes, one without, a marketing document,
        // and an uploaded report whose first case (with a passenger) is finalized cover, case,
        // marketing.
        private class World
        {
            public User User;
            /// <summary>
            /// Ids of the entities built by BuildWorld. CaseA is finalized there and CaseB is left
            /// as uploaded.
            /// </summary>
            public Guid Cover, TwoNames, PlainCover, Marketing, Report, CaseA, CaseB, PoliceTemplate;
            public string CoverName, MarketingName, ReportName;
        }
        /// <summary>
        /// Static, so every test shares one build. A failed build stays cached, and each later
        /// await sees the same failure.
        /// </summary>
        private static Task<World> _world;

        /// <summary>
        /// Runs a query through the fixture, so reads happen outside the test's own scope.
        /// </summary>
        private Task<T> Db<T>(Func<PrmsDbContext, Task<T>> query) => _app.Call(query);

        // Stored names carry the upload's second, so each file gets its own name.
        private static IFormFile Pdf(string text) => AppFixture.FormFile(AppFixture.MakePdf(1, (1, 72, 300, text)), $"{Guid.NewGuid():N}.pdf");

        // A page-1 box around the text drawn at X and Top.
        private static CoordinateDto Box(Guid placeHolderId, float x = 72, float top = 100) => new CoordinateDto
        {
            PageNo = 1, X1 = x - 12, Y1 = top - 6, X2 = x + 228, Y2 = top + 8, CanvasWidth = 612, CanvasHeight = 792,
            BoxWidth = 200, BoxHeight = 20, PlaceHolderId = placeHolderId
        };

        // Uploads a report of one-page cases, each with its name in the template's box and its
        // text below; answers the report and its cases in page order once their PDFs are stored.
        private async Task<(Guid Report, List<Guid> Cases)> AddReport(World w, params (string Text, string Name)[] cases)
        {
            // Each case gets one page holding "Page 1 of 1" at (400, 30), its name at (72, 100)
            // and its text at (72, 300). These match the Header, Name and Summary boxes.
            var texts = cases.SelectMany((c, i) => new[] { (i + 1, 400f, 30f, "Page 1 of 1"), (i + 1, 72f, 100f, c.Name), (i + 1, 72f, 300f, c.Text) });
            var dto = new UploadReportDto { PoliceTemplateId = w.PoliceTemplate, Report = AppFixture.FormFile(AppFixture.MakePdf(cases.Length, texts.ToArray()), $"report-{Guid.NewGuid():N}.pdf") };
            var result = await _app.Call<IReportService>(s => s.UploadReport(dto, "reports", w.User.Id));
            Assert.Equal(200, result.StatusCode);
            // UploadReport fills dto.uploadCaseDtos with each case's stored path, and the loop
            // waits until every case PDF is readable.
            foreach (var c in dto.uploadCaseDtos)
            {
                await AppFixture.WaitUntil(async () => await _app.StoredPdfPages(c.FilePath) != null);
            }
            var report = (Guid)result.Data;
            // Ordering by Pages returns the cases in page order, so the list lines up with the
            // arguments.
            return (report, await Db(db => db.Cases.Where(c => c.ReportId == report).OrderBy(c => c.Pages).Select(c => c.Id).ToListAsync()));
        }

        private Task<World> WorldAsync() => _world ??= BuildWorld();

        private async Task<World> BuildWorld()
        {
            var w = new World { User = await _app.CreateUserAsync($"fin-{Guid.NewGuid():N}@prms.test", "Secret1!") };
            string tag = Guid.NewGuid().ToString("N");
            async Task<Guid> Field(string field) => ((PlaceHolder)(await _app.Call<IPlaceHolderService>(s => s.CreatePlaceHolder(new CreatePlaceHolderDto { Name = field }, w.User.Id))).Data).Id;
            Guid name = await Field("Name");
            // The Name, Summary, Header order of these boxes sets the column order of the export
            // tested below.
            var police = new CreatePoliceTemplateDto { Name = "Crash report", PoliceTemplate = Pdf("POLICE"), Coordinates = { Box(name), Box(await Field("Summary"), top: 300), Box(await Field("Header"), 400, 30) } };
            w.PoliceTemplate = ((PoliceTemplate)(await _app.Call<IPoliceTemplateService>(s => s.UploadPoliceTemplate(police, "logos", "police-templates", w.User.Id))).Data).Id;
            Task<ResponseType> Cover(string title, string text, params CoordinateDto[] boxes) => _app.Call<ICoverTemplateService>(s => s.UploadCoverTemplate(
                new CreateCoverTemplateDto { Name = title, CoverTemplate = Pdf(text), Coordinates = boxes.ToList() }, "cover-templates", w.User.Id));
            w.CoverName = "cover-" + tag;
            w.Cover = ((CoverTemplate)(await Cover(w.CoverName, "COVER LETTER", Box(name))).Data).Id;
            w.PlainCover = ((CoverTemplate)(await Cover("plain-" + tag, "PLAIN COVER")).Data).Id;
            // This template places the name box twice, at tops 100 and 200.
            w.TwoNames = ((CoverTemplate)(await Cover("two-" + tag, "TWO NAMES", Box(name), Box(name, top: 200))).Data).Id;
            w.MarketingName = "mkt-" + tag;
            w.Marketing = ((MarketingLibrary)(await _app.Call<IMarketingLbraryService>(s => s.UploadMarketingLibraryTemplate(
                new CreateMarketingLibraryDto { Name = w.MarketingName, MarketingLibraryTemplate = Pdf("MARKETING SHEET") }, "marketing", w.User.Id))).Data).Id;

            // The names differ in case, so the tests can check that filled names are title-cased.
            var (report, cases) = await AddReport(w, ("CASE ALPHA", "JOHN SMITH"), ("CASE BETA", "mary ann lee"));
            (w.Report, w.CaseA, w.CaseB) = (report, cases[0], cases[1]);
            w.ReportName = await Db(db => db.Reports.Where(r => r.Id == report).Select(r => r.Name).SingleAsync());
            // The passenger is added before finalizing so that finalization also makes the
            // passenger's own document.
            Assert.Equal(200, (await _app.Call<IFileService>(s => s.AddNewPassenger(new AddNewPassengerDto { CaseId = w.CaseA, Passenger = new JObject { ["Name"] = "Jane Roe" } }))).StatusCode);

            // The sequence numbers set the merge order: cover first, then the case, then
            // marketing.
            var finalized = await _app.Call<IFileService>(s => s.FinalizeCase(new List<FinalizeCaseDto2>
            {
                new() { Id = w.Cover, type = "covertemplate", sequence = 0 },
                new() { Id = w.CaseA, type = "case", sequence = 1 },
                new() { Id = w.Marketing, type = "marketinglibrary", sequence = 2 }
            }));
            Assert.Equal(200, finalized.StatusCode);
            // Finalization finishes in the background, and the test takes IsDownloadable on the
            // case as the sign that it is done.
            await AppFixture.WaitUntil(() => Db(db => db.Cases.AnyAsync(c => c.Id == w.CaseA && c.IsDownloadable)), 60);
            return w;
        }

        [Fact]
        public async Task FinalizeCaseMergesPartsInSequenceAndMakesPassengerDocument()
        {
            var w = await WorldAsync();
            var a = await Db(db => db.Cases.Include(c => c.Report).SingleAsync(c => c.Id == w.CaseA));
            Assert.Equal(CaseFinalizationEnum.Finalized, a.Status);
            Assert.NotNull(a.FinalizedAt);
            // TemplateNames lists the cover and marketing names, comma-joined in sequence order.
            Assert.Equal($"{w.CoverName},{w.MarketingName}", a.TemplateNames);
            Assert.True(a.Report.IsDownloadable);

            var merged = await _app.StoredPdfPages(a.FinalizedDocumentPath);
            // The merged document has one page per part, in sequence order.
            Assert.Equal(3, merged.Length);
            Assert.Contains("COVER LETTER", merged[0]);
            // The extracted "JOHN SMITH" is written into the cover as "John Smith".
            Assert.Contains("John Smith", merged[0]);
            Assert.Contains("CASE ALPHA", merged[1]);
            Assert.Contains("MARKETING SHEET", merged[2]);
            Assert.Contains("John Smith", (await _app.StoredPdfPages(a.CoverTempaltePath))[0]);

            var passenger = Assert.Single(await Db(db => db.Passengers.Where(p => p.CaseId == w.CaseA).ToListAsync()));
            Assert.Equal("Jane Roe", passenger.Name);
            var own = await _app.StoredPdfPages(passenger.FilePath);
            Assert.Contains("Jane Roe", own[0]);
            // The passenger's document carries the passenger's name in the cover box instead of
            // the case name.
            Assert.DoesNotContain("John Smith", own[0]);
            Assert.Contains("CASE ALPHA", own[1]);
            Assert.Contains("Jane Roe", (await _app.StoredPdfPages(passenger.CoverLetterPath))[0]);
        }

        // Only the cases of the asked qualification are finalized; bulk downloads merge what the
        // report's finalized cases hold, and the export has their split names.
        [Fact]
        public async Task BulkFinalizeByQualificationThenBulkDownloadAndExport()
        {
            var w = await WorldAsync();
            // Three new cases on one report, with names in mixed case.
            var (report, cases) = await AddReport(w, ("BULK ONE", "ANN BELL"), ("BULK TWO", "bob stone jr"), ("BULK THREE", "CY LOW"));
            for (int i = 0; i < 3; i++)
            {
                // Only the third case is Unqualified, so a Qualified bulk run should finalize the
                // first two.
                var status = i == 2 ? QualificationStatuses.Unqualified : QualificationStatuses.Qualified;
                Assert.Equal(200, (await _app.Call<IFileService>(s => s.QualifyCase(cases[i], status, w.User.Id, ""))).StatusCode);
            }
            using var scope = _app.NewScope();
            var files = scope.ServiceProvider.GetRequiredService<IFileService>();
            var docs = scope.ServiceProvider.GetRequiredService<IFinalizedDocumentsService>();
            List<FinalizeBulkDto2> Parts(string qualification) => new()
            {
                new() { Id = report, type = "report", sequence = 1, qualificationType = qualification },
                new() { Id = w.Cover, type = "covertemplate", sequence = 0 },
                new() { Id = w.Marketing, type = "marketinglibrary", sequence = 2 }
            };

            // The second case has two passengers, one without a name; the cover comes first.
            foreach (var rider in new[] { new JObject { ["Header"] = "HDR", ["Name"] = "Al Poe" }, new JObject { ["Summary"] = "S2" } })
            {
                // Is checks the awaited call's status code.
                await AppFixture.Is(200, _app.Call<IFileService>(s => s.AddNewPassenger(new AddNewPassengerDto { CaseId = cases[1], Passenger = rider })));
            }
            // Before any finalization the report has no case documents, so the download returns
            // 404 with this title.
            var empty = await docs.DownloadBulkDocuments(report, "case");
            Assert.Equal((404, "No cases found! Please try again later."), (empty.StatusCode, empty.Title));
            // The export returns 404 as well while no case has been finalized.
            Assert.Equal(404, (await docs.ExportExcellData(report)).StatusCode);

            Assert.Equal(200, (await files.FinalizeBulkCases(Parts("Qualified"))).StatusCode);
            await AppFixture.WaitUntil(() => Db(db => db.Reports.AnyAsync(r => r.Id == report && r.IsDownloadable)), 60);
            // Nothing to finalize leaves the report downloadable.
            var none = await files.FinalizeBulkCases(Parts("StandBy"));
            Assert.Equal((404, "Cases not found."), (none.StatusCode, none.Title));
            // The failed StandBy run does not clear the flag set by the earlier run.
            Assert.True(await Db(db => db.Reports.AnyAsync(r => r.Id == report && r.IsDownloadable)));
            var saved = await Db(db => db.Cases.Where(c => c.ReportId == report).OrderBy(c => c.Pages).ToListAsync());
            Assert.All(saved.Take(2), c =>
            {
                Assert.Equal(CaseFinalizationEnum.Finalized, c.Status);
                Assert.True(c.IsDownloadable);
                Assert.Equal($"{w.CoverName},{w.MarketingName}", c.TemplateNames);
                Assert.NotNull(c.CoverTempaltePath);
            });
            Assert.Equal(CaseFinalizationEnum.NotFinalized, saved[2].Status);
            var second = await _app.StoredPdfPages(saved[1].FinalizedDocumentPath);
            // "bob stone jr" is title-cased word by word on the cover.
            Assert.Contains("Bob Stone Jr", second[0]);
            Assert.Contains("BULK TWO", second[1]);
            var riders = await Db(db => db.Passengers.Where(p => p.CaseId == cases[1]).OrderBy(p => p.Name).ToListAsync());
            // The passenger added without a name is stored with a null Name and sorts first.
            Assert.Equal(new[] { null, "Al Poe" }, riders.Select(p => p.Name));
            var al = await _app.StoredPdfPages(riders[1].FilePath);
            // The passenger's document has three pages: cover, case and marketing.
            Assert.Equal(3, al.Length);
            Assert.Contains("Al Poe", al[0]);

            // Case documents merge three pages for each of the two finalized cases, cover letters
            // give one page per case, and the marketing document gives one page.
            foreach (var (type, pages) in new[] { ("case", 6), ("coverletter", 2), ("marketinglibrary", 1) })
            {
                var bulk = await docs.DownloadBulkDocuments(report, type);
                Assert.True(200 == bulk.StatusCode, type + ": " + bulk.Title);
                Assert.Equal(pages, (await _app.StoredPdfPages((string)bulk.Data)).Length);
            }
            // The bulk download records its merged file on the report under finalized-bulk-cases/.
            Assert.StartsWith("finalized-bulk-cases/", await Db(db => db.Reports.Where(r => r.Id == report).Select(r => r.BulkFilePath).SingleAsync()));

            // Splits the CSV into lines and trims the CR left over from each CRLF.
            async Task<List<string>> Csv(Guid id) => ((string)(await docs.ExportExcellData(id)).Data).Trim().Split('\n').Select(l => l.Trim()).ToList();
            var lines = await Csv(report);
            // The fields follow the template's box order.
            Assert.Equal("FirstName,LastName,Pages,Name,Summary,Header", lines[0]);
            // Values read from a report keep the extraction's trailing space, so CsvHelper quotes them.
            // A passenger's row follows its case's, in the header's columns.
            Assert.Equal(new[] { "Ann,\"Bell \",Page# 1-1,\"Ann Bell \",\"Bulk One \",\"Page 1 Of 1 \"", "Bob,\"Stone Jr \",Page# 2-2,\"Bob Stone Jr \",\"Bulk Two \",\"Page 1 Of 1 \"",
                "Al,Poe,Page# 2-2,Al Poe,,HDR", ",,Page# 2-2,,S2," }, lines.Skip(1));
            var own = await Csv(w.Report);
            // In the first report, Jane Roe's passenger row follows case A's row. The Summary and
            // Header columns are empty because only a name was given.
            Assert.Equal((lines[0], "Jane,Roe,Page# 1-1,Jane Roe,,"), (own[0], own[2]));
        }

        [Fact]
        public async Task DownloadsPoliceReportAndCoverLetters()
        {
            var w = await WorldAsync();
            using var scope = _app.NewScope();
            var download = scope.ServiceProvider.GetRequiredService<IDownloadService>();

            var police = await download.DownloadPoliceReport(new DownloadPoliceReportDto { CaseId = w.CaseB });
            Assert.Equal(200, police.StatusCode);
            // The police report download returns the case's own PDF, even though case B was never
            // finalized.
            Assert.Contains("CASE BETA", (await _app.StoredPdfPages((string)police.Data))[0]);
            // An unknown case id gives 404.
            Assert.Equal(404, (await download.DownloadPoliceReport(new DownloadPoliceReportDto { CaseId = Guid.NewGuid() })).StatusCode);

            Task<string> CoverPath() => Db(db => db.Cases.Where(c => c.Id == w.CaseA).Select(c => c.CoverTempaltePath).SingleAsync());
            // The path is kept so the test can confirm later that the old file is removed.
            string previous = await CoverPath();
            var filled = await download.DownloadCoverLetter(new DownloadCoverLetterDto { CaseId = w.CaseA, CoverTemplateId = w.Cover });
            Assert.Equal(200, filled.StatusCode);
            Assert.Contains("John Smith", (await _app.StoredPdfPages((string)filled.Data))[0]);
            // A new cover letter is stored under cover-templates/ and its path is saved on the
            // case.
            Assert.StartsWith("cover-templates/", await CoverPath());
            // The previous cover letter is removed; the finalized document stays.
            await AppFixture.WaitUntil(async () => await _app.StoredPdfPages(previous) == null);
            var single = await scope.ServiceProvider.GetRequiredService<IFinalizedDocumentsService>().DownlaodSingleFile(w.CaseA, "case");
            // The finalized document still has its three pages after the cover letter is replaced.
            Assert.Equal(3, (await _app.StoredPdfPages((string)single.Data)).Length);

            var plain = await download.DownloadCoverLetter(new DownloadCoverLetterDto { CaseId = w.CaseA, CoverTemplateId = w.PlainCover });
            Assert.Equal(200, plain.StatusCode);
            var plainPage = (await _app.StoredPdfPages((string)plain.Data))[0];
            Assert.Contains("PLAIN COVER", plainPage);
            // A cover template without boxes is returned with no name written on it.
            Assert.DoesNotContain("John", plainPage);

            // A second name box is left blank for a case without a name; a letter that cannot be
            // made is an error, and the case keeps its previous one.
            var files = AppFixture.Get<IFileService>(scope);
            // Only Summary is updated, so the name extracted at upload remains for the two-box
            // template.
            await files.UpdateCaseDetails(w.CaseB, new JObject { ["Summary"] = "BETA" });
            var two = await download.DownloadCoverLetter(new DownloadCoverLetterDto { CaseId = w.CaseB, CoverTemplateId = w.TwoNames });
            Assert.Contains("TWO NAMES", (await _app.StoredPdfPages((string)two.Data))[0]);
            // Clearing Name leaves no name for the one-box cover template, and the next call is
            // expected to return 500.
            await files.UpdateCaseDetails(w.CaseB, new JObject { ["Name"] = null });
            await AppFixture.Is(500, download.DownloadCoverLetter(new DownloadCoverLetterDto { CaseId = w.CaseB, CoverTemplateId = w.Cover }));
            // The letter made before the failure is still stored.
            Assert.NotNull(await _app.StoredPdfPages((string)two.Data));
        }

        // A manual case whose pages run past the report's end is not stored cut short.
        [Fact]
        public async Task ManualCasePastTheReportsEndIsNotStored()
        {
            var w = await WorldAsync();
            using var scope = _app.NewScope();
            _app.SignIn(scope.ServiceProvider, w.User);
            // The world report has only two pages, so pages 2 to 3 run past its end.
            var dto = new AddMannualCaseDto { reportId = w.Report, StartPage = 2, EndPage = 3, caseData = new JObject { ["Name"] = "Late Page" } };
            var added = (Case)(await AppFixture.Get<IFileService>(scope).AddManualCase(dto)).Data;
            // Waits until Hangfire lists a succeeded job whose arguments include the new case's
            // id, so the storing job has finished.
            await AppFixture.WaitUntil(() => Task.FromResult(JobStorage.Current.GetMonitoringApi().SucceededJobs(0, 500).Any(j => j.Value.Job.Args.Contains(added.Id))));
            // No PDF is stored for the case.
            Assert.Null(await _app.StoredPdfPages(added.FilePath));
        }

        [Fact]
        public async Task FinalizedListsFilterAndSingleFileLinks()
        {
            var w = await WorldAsync();
            using var scope = _app.NewScope();
            var docs = scope.ServiceProvider.GetRequiredService<IFinalizedDocumentsService>();
            // Turns the paged result into JSON and takes its items array.
            async Task<JArray> Items(Task<ResponseType> call) => (JArray)JObject.FromObject((await call).Data)["items"];

            // Filters on report name, today's date and the marketing template name, and only case
            // A matches all three.
            var rows = await Items(docs.GetAllFinalizedDocuments(w.User.Id, 0, 10, w.ReportName, DateTime.UtcNow, w.MarketingName));
            var row = Assert.Single(rows);
            Assert.Equal(w.CaseA, (Guid)row["CaseId"]);
            Assert.Equal(w.ReportName, (string)row["ReportName"]);
            // A date of yesterday matches nothing, because case A was finalized today.
            Assert.Empty(await Items(docs.GetAllFinalizedDocuments(w.User.Id, 0, 10, w.ReportName, DateTime.UtcNow.AddDays(-1), null)));
            Assert.Empty(await Items(docs.GetAllFinalizedDocuments(w.User.Id, 0, 10, w.ReportName, null, "no-such-template")));
            // An unknown user id gets an empty list rather than an error.
            Assert.Empty(await Items(docs.GetAllFinalizedDocuments(Guid.NewGuid(), 0, 10, null, null, null)));

            // The individual list shows passenger documents, and Jane Roe is the only passenger of
            // the world report.
            var people = await Items(docs.GetAllFinalizedIndividualDocuments(w.User.Id, 0, 10, w.ReportName));
            Assert.Equal("Jane Roe", (string)Assert.Single(people)["Name"]);

            var single = await docs.DownlaodSingleFile(w.CaseA, "case");
            Assert.Equal(200, single.StatusCode);
            Assert.Equal(3, (await _app.StoredPdfPages((string)single.Data)).Length);
            Assert.Contains("John Smith", (await _app.StoredPdfPages((string)(await docs.DownlaodSingleFile(w.CaseA, "coverletter")).Data))[0]);
            // Case B was never finalized, so it has no file to link to.
            var missing = await docs.DownlaodSingleFile(w.CaseB, "case");
            Assert.Equal((404, "File not found."), (missing.StatusCode, missing.Title));
            Assert.Equal(404, (await docs.DownlaodSingleFile(Guid.NewGuid(), "case")).StatusCode);
        }
    }
}

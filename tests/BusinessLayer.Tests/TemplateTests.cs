/*
 * Integration tests that drive the placeholder, police template, cover template and marketing
 * library services through the shared app fixture, plus the file-type checks. Each test creates
 * fresh users with unique emails and GUID-tagged names, so its rows stay apart from other tests'
 * rows. Service calls go through small helpers that resolve one service interface via _app.Call. J
 * asserts a 200 and turns Data into a JToken, so paging fields and items are read by name. Stored
 * files are checked through the fixture's StoredPdfPages, and a few rows are made or counted
 * straight in PrmsDbContext.
 */
using System.Net.Http;
using BusinessLayer.Services.CoverTemplateService;
using BusinessLayer.Services.MarketingLibraryServices;
using BusinessLayer.Services.PlaceHolderServices;
using BusinessLayer.Services.PoliceTempalteServices;
using DataLayer.Dtos.CoverTemplateDto;
using DataLayer.Dtos.CoverTemplateDto.UpdateCoverTemplateDtos;
using DataLayer.Dtos.MarketingLibraryDto;
using DataLayer.Dtos.PlaceHolderDto;
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Dtos.PoliceTemplateDto.UpdatePoliceTemplateDto;
using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using static BusinessLayer.Tests.AppFixture;

namespace BusinessLayer.Tests
{
    /// <summary>
    /// Puts the class in xUnit's "app" collection; the collection's AppFixture instance is passed
    /// to the constructor, and classes in one collection do not run in parallel.
    /// </summary>
    [Collection("app")]
    public class TemplateTests
    {
        /// <summary>
        /// Every test user gets this password, and the delete calls must pass it again: "wrong"
        /// gives 403, this one gets past that check.
        /// </summary>
        private const string Password = "Secret1!";
        private readonly AppFixture _app;
        public TemplateTests(AppFixture app) => _app = app;

        [Fact]
        public async Task PlaceHoldersAreCreatedListedRenamedAndDeleted()
        {
            var user = await NewUser();
            var other = await NewUser();
            // Eight hex characters of a GUID tag the names so searches here match only this test's
            // placeholders.
            var tag = Guid.NewGuid().ToString("N")[..8];
            var id = await NewPlaceHolder(user, "Client " + tag);
            await NewPlaceHolder(user, "Date " + tag);
            // Names are unique per user regardless of case: "CLIENT" clashes with "Client" and
            // gives 409.
            await Is(409, H(s => s.CreatePlaceHolder(new CreatePlaceHolderDto { Name = "CLIENT " + tag }, user.Id)));
            await NewPlaceHolder(other, "Client " + tag);

            // "client" matches case-insensitively, and only this user's "Client" entry counts, so
            // totalCount is 1.
            var page = J(await H(s => s.GetAllPlaceHolders(user.Id, 0, 10, "client")));
            Assert.Equal(1, (int)page["totalCount"]);
            Assert.Equal("Client " + tag, (string)page["items"][0]["Name"]);
            // The page index is zero-based. Page 1 of size 1 is the second of two items, "Date",
            // and totalPages is 2 / 1 = 2.
            page = J(await H(s => s.GetAllPlaceHolders(user.Id, 1, 1, null)));
            Assert.Equal((2, 2), ((int)page["totalCount"], (int)page["totalPages"]));
            Assert.Equal("Date " + tag, (string)page["items"][0]["Name"]);

            // Another user's id gives 404, not 403, for a placeholder that exists.
            await Is(404, H(s => s.GetPlaceHolder(other.Id, id)));
            // Renaming to a name the user already has, in any case, gives 409.
            await Is(409, H(s => s.UpdatePlaceHolderById(new UpdatePlaceHolderDto { Id = id, Name = "date " + tag })));
            await Is(200, H(s => s.UpdatePlaceHolderById(new UpdatePlaceHolderDto { Id = id, Name = "Insured " + tag })));
            Assert.Equal("Insured " + tag, ((PlaceHolder)(await H(s => s.GetPlaceHolder(user.Id, id))).Data).Name);

            // The password is checked before ownership: a wrong one gives 403 even for the owner.
            await Is(403, H(s => s.DeletePlaceHolderById(id, "wrong", user.Id)));
            // The right password with a non-owner id still gives 404.
            await Is(404, H(s => s.DeletePlaceHolderById(id, Password, other.Id)));
            await Is(200, H(s => s.DeletePlaceHolderById(id, Password, user.Id)));
            await Is(404, H(s => s.GetPlaceHolder(user.Id, id)));
            // A second delete of the same id finds nothing.
            await Is(404, H(s => s.DeletePlaceHolderById(id, Password, user.Id)));
        }

        [Fact]
        public async Task PoliceTemplateIsUploadedListedUpdatedAndDeleted()
        {
            var user = await NewUser();
            var other = await NewUser();
            var client = await NewPlaceHolder(user, "Client");
            var date = await NewPlaceHolder(user, "Date");
            var name = "Police " + Guid.NewGuid().ToString("N");
            // Coordinates is an already created collection, so the initializer adds the two boxes
            // to it. FilePath is left unset here.
            var dto = new CreatePoliceTemplateDto
            {
                Name = name,
                PoliceTemplate = AppFixture.FormFile(AppFixture.MakePdf(3), "police.pdf"),
                LogoPath = "logos/firm.png",
                Coordinates = { Box(1, client), Box(2, date) }
            };
            var uploaded = await P(s => s.UploadPoliceTemplate(dto, "logos", "police-templates", user.Id));
            Assert.Equal(200, uploaded.StatusCode);
            var id = ((PoliceTemplate)uploaded.Data).Id;
            // StoredPdfPages is null once a file is gone (see the marketing test), so non-null
            // here means the PDF was stored.
            Assert.NotNull(await _app.StoredPdfPages(dto.FilePath));

            // The query goes to the name by default and to the file path with filterBy 2; a "to" date takes in its day.
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            // The day before and after today bound the date filters on both sides.
            var tomorrow = DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-dd");
            var yesterday = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd");
            // Wraps GetAllTemplates at page 0, size 10 and returns only totalCount. The four date
            // strings go through in the order given.
            Task<int> Count(Guid userId, string query, int filterBy, string fc, string tc, string fu, string tu) =>
                P(s => s.GetAllTemplates(userId, 0, 10, query, filterBy, fc, tc, fu, tu)).ContinueWith(t => (int)J(t.Result)["totalCount"]);
            // An upper-cased name still matches, so the name search ignores case.
            Assert.Equal(1, await Count(user.Id, name.ToUpper(), 0, null, null, null, null));
            Assert.Equal(0, await Count(user.Id, name, 2, null, null, null, null));
            // The stored path begins with the folder, "/" and the uploaded file's stem plus "_",
            // which filterBy 2 matches.
            Assert.Equal(1, await Count(user.Id, "police-templates/police_", 2, null, null, null, null));
            Assert.Equal(1, await Count(user.Id, null, 0, today, today, today, today));
            Assert.Equal(0, await Count(user.Id, null, 0, tomorrow, null, null, null));
            // The last date bound set to yesterday excludes a template made today.
            Assert.Equal(0, await Count(user.Id, null, 0, null, null, null, yesterday));
            Assert.Equal(0, await Count(other.Id, name, 0, null, null, null, null));

            await Is(404, P(s => s.GetTemplateById(id, other.Id)));
            var template = (PoliceTemplate)(await P(s => s.GetTemplateById(id, user.Id))).Data;
            // TotalPages 3 matches the three pages of the uploaded PDF.
            Assert.Equal((name, 3), (template.Name, template.TotalPages));
            Assert.Equal(new[] { "Client", "Date" }, template.Coordinates.Select(c => c.PlaceHolder.Name));

            // An id not on the template changes nothing.
            var clientBox = Box(1, client, template.Coordinates[0].Id);
            clientBox.X1 = 99;
            var update = new UpdatePoliceTemplateDto { Id = id, Name = name + " v2", Coordinates = { clientBox, Box(3, client) } };
            var stray = new UpdatePoliceTemplateDto { Id = id, Coordinates = { Box(3, date), Box(1, date, Guid.NewGuid()) } };
            await Is(404, P(s => s.UpdatePoliceTemplate(stray, user.Id)));
            await Is(404, P(s => s.UpdatePoliceTemplate(update, other.Id)));
            await Is(200, P(s => s.UpdatePoliceTemplate(update, user.Id)));
            template = (PoliceTemplate)(await P(s => s.GetTemplateById(id, user.Id))).Data;
            Assert.Equal(name + " v2", template.Name);
            // Coordinates come back ordered by page: the edited box at X1 99, the untouched one
            // and the new one at Box's default 10.
            Assert.Equal(new[] { (1, 99d), (2, 10d), (3, 10d) }, template.Coordinates.Select(c => (c.PageNo, c.X1.Value)));
            Assert.True(template.UpdatedAt > template.CreatedAt);

            // Coordinates[1] is the page-2 Date box, given the page order just checked.
            var dateBox = template.Coordinates[1].Id;
            await Is(200, P(s => s.DeleteCoordinatesForPlaceHolder(dateBox)));
            await Is(404, P(s => s.DeleteCoordinatesForPlaceHolder(dateBox)));
            template = (PoliceTemplate)(await P(s => s.GetTemplateById(id, user.Id))).Data;
            Assert.Equal(new[] { 1, 3 }, template.Coordinates.Select(c => c.PageNo));

            await Is(403, P(s => s.DeleteTemplateById(id, "wrong", user.Id)));
            await Is(404, P(s => s.DeleteTemplateById(id, Password, other.Id)));
            await Is(200, P(s => s.DeleteTemplateById(id, Password, user.Id)));
            await Is(404, P(s => s.GetTemplateById(id, user.Id)));
            // Deleting the template also removes its coordinate rows, counted straight in the
            // database.
            Assert.Equal(0, await _app.Call<PrmsDbContext, int>(c => Task.FromResult(c.Coordinates.Count(x => x.PoliceTemplateId == id))));
        }

        [Fact]
        public async Task CoverTemplateIsUploadedPreviewedWithCaseValuesAndDeleted()
        {
            var user = await NewUser();
            var client = await NewPlaceHolder(user, "Client");
            var date = await NewPlaceHolder(user, "Date");
            var name = "Cover " + Guid.NewGuid().ToString("N");
            var pdf = AppFixture.MakePdf(1, (1, 72, 72, "Dear client"));
            var dto = new CreateCoverTemplateDto
            {
                Name = name,
                CoverTemplate = AppFixture.FormFile(pdf, "cover.pdf"),
                Coordinates = { Box(1, client) }
            };
            // Cover uploads take a single folder argument and no logo.
            var uploaded = await C(s => s.UploadCoverTemplate(dto, "cover-templates", user.Id));
            Assert.Equal(200, uploaded.StatusCode);
            var id = ((CoverTemplate)uploaded.Data).Id;
            Assert.NotNull(await _app.StoredPdfPages(dto.FilePath));

            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            var page = J(await C(s => s.GetAllCoverTemplates(user.Id, 0, 10, name, 0, today, today, today, today)));
            Assert.Equal(id, (Guid)page["items"][0]["Id"]);
            Assert.Equal(1, (int)page["totalCount"]);

            var template = (CoverTemplate)(await C(s => s.GetCoverTemplateById(id, user.Id))).Data;
            Assert.Equal("Client", template.Coordinates.Single().PlaceHolder.Name);
            // Reuses the existing coordinate id with Y1 moved to 300. Box(1, date) has no id and
            // is added beside it.
            var moved = Box(1, client, template.Coordinates[0].Id);
            moved.Y1 = 300;
            var update = new UpdateCoverTemplateDto { Id = id, Name = name + " v2", Coordinates = { moved, Box(1, date) } };
            await Is(200, C(s => s.UpdateCoverTemplate(update, user.Id)));
            template = (CoverTemplate)(await C(s => s.GetCoverTemplateById(id, user.Id))).Data;
            Assert.Equal(name + " v2", template.Name);
            // Client has the moved Y1 of 300, and the new Date box has Box's default 20.
            Assert.Equal(new[] { ("Client", 300d), ("Date", 20d) }, template.Coordinates.Select(c => (c.PlaceHolder.Name, c.Y1.Value)));

            // The preview: the stored PDF's link and each coordinate's value from the case (none for Date).
            var caseId = await NewCase(user, "{\"Client\": \"Jane Roe\", \"Other\": \"x\"}");
            var preview = J(await C(s => s.GetCoverTemplateByIdWithCaseDetails(new CoverLetterViewDto { CoverTemplateId = id, CaseId = caseId })));
            // The Url must serve exactly the uploaded bytes.
            Assert.Equal(pdf, await new HttpClient().GetByteArrayAsync((string)preview["Url"]));
            Assert.Equal(new[] { "Jane Roe", null }, preview["Coordinates"].Select(c => (string)c["Value"]));
            // An unknown case id and an unknown template id both give 404.
            await Is(404, C(s => s.GetCoverTemplateByIdWithCaseDetails(new CoverLetterViewDto { CoverTemplateId = id, CaseId = Guid.NewGuid() })));
            await Is(404, C(s => s.GetCoverTemplateByIdWithCaseDetails(new CoverLetterViewDto { CoverTemplateId = Guid.NewGuid(), CaseId = caseId })));

            await Is(403, C(s => s.DeleteCoverTemplateById(id, "wrong", user.Id)));
            var deleted = await C(s => s.DeleteCoverTemplateById(id, Password, user.Id));
            // The delete returns the stored file path in a DeleteCoverTemplateDto.
            Assert.Equal(dto.FilePath, ((DeleteCoverTemplateDto)deleted.Data).FilePath);
            await Is(404, C(s => s.GetCoverTemplateById(id, user.Id)));
            await Is(404, C(s => s.DeleteCoverTemplateById(id, Password, user.Id)));
        }

        [Fact]
        public async Task MarketingLibraryIsUploadedListedAndDeleted()
        {
            var user = await NewUser();
            var tag = Guid.NewGuid().ToString("N");
            var ids = new List<Guid>();
            foreach (var name in new[] { "Brochure " + tag, "Flyer " + tag })
            {
                // The file names come from the first five characters of each name: "Broch.pdf" and
                // "Flyer.pdf".
                var dto = new CreateMarketingLibraryDto { Name = name, MarketingLibraryTemplate = AppFixture.FormFile(AppFixture.MakePdf(1), name[..5] + ".pdf") };
                var result = await M(s => s.UploadMarketingLibraryTemplate(dto, "marketing", user.Id));
                Assert.Equal(200, result.StatusCode);
                Assert.NotNull(await _app.StoredPdfPages(dto.FilePath));
                ids.Add(((MarketingLibrary)result.Data).Id);
            }

            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            // This list takes two date bounds; "flyer" matches only the Flyer entry by name,
            // case-insensitively.
            var page = J(await M(s => s.GetAllMarketingLibrary(user.Id, 0, 10, "flyer", 0, today, today)));
            Assert.Equal(ids[1], (Guid)page["items"].Single()["Id"]);
            // filterBy 2 searches the stored path, which starts with the folder and the file stem.
            page = J(await M(s => s.GetAllMarketingLibrary(user.Id, 0, 10, "marketing/Broch", 2, null, null)));
            Assert.Equal(ids[0], (Guid)page["items"].Single()["Id"]);
            page = J(await M(s => s.GetAllMarketingLibrary(user.Id, 0, 10, null, 0, null, DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd"))));
            Assert.Equal(0, (int)page["totalCount"]);
            // With only a user id, the call returns a plain list of every entry rather than a
            // page, here in upload order.
            var all = J(await M(s => s.GetAllMarketingLibrary(user.Id)));
            Assert.Equal(ids, all.Select(x => (Guid)x["Id"]));

            // This lookup takes no user id.
            Assert.Equal("Flyer " + tag, ((MarketingLibrary)(await M(s => s.GetMarketingLibraryById(ids[1]))).Data).Name);
            await Is(403, M(s => s.DeleteMarketingLibraryById(ids[1], "wrong", user.Id)));
            var deleted = await M(s => s.DeleteMarketingLibraryById(ids[1], Password, user.Id));
            Assert.StartsWith("marketing/Flyer_", ((DeleteMarketingLibraryDto)deleted.Data).FilePath);
            // After deletion the stored file is gone as well as the row.
            Assert.Null(await _app.StoredPdfPages(((DeleteMarketingLibraryDto)deleted.Data).FilePath));
            await Is(404, M(s => s.GetMarketingLibraryById(ids[1])));
        }

        [Fact]
        public void PdfAndImageFilesAreToldByExtension()
        {
            // These checks are synchronous, so the service is resolved from a fresh scope rather
            // than through _app.Call.
            using var scope = _app.NewScope();
            var service = scope.ServiceProvider.GetRequiredService<IPoliceTemplateService>();
            // The one-byte content is irrelevant; only the file name is examined.
            Func<string, Microsoft.AspNetCore.Http.IFormFile> of = n => AppFixture.FormFile(new byte[] { 1 }, n);
            Assert.True(service.IsPdfFile(of("report.PDF")));
            // Only the last extension counts, so "report.pdf.txt" is not a PDF.
            Assert.False(service.IsPdfFile(of("report.pdf.txt")));
            Assert.False(service.IsPdfFile(null));
            // png, jpg and jpeg are accepted in any case; gif is not.
            Assert.True(new[] { "a.png", "b.JPG", "c.jpeg" }.All(n => service.IsImageFile(of(n))));
            Assert.False(service.IsImageFile(of("d.gif")));
            Assert.False(service.IsImageFile(null));
        }

        /// <summary>
        /// A fixed box on the given page. A null id makes it a new coordinate in create and update
        /// calls; a set id targets an existing one.
        /// </summary>
        private static CoordinateDto Box(int page, Guid placeHolderId, Guid? id = null) => new CoordinateDto
        {
            Id = id, PageNo = page, X1 = 10, Y1 = 20, X2 = 110, Y2 = 40,
            CanvasWidth = 612, CanvasHeight = 792, BoxWidth = 100, BoxHeight = 20, PlaceHolderId = placeHolderId
        };

        /// <summary>
        /// Data goes through Json.NET's FromObject, so fields are read by their property names as
        /// serialized: Name and Id, but totalCount and items.
        /// </summary>
        private static JToken J(ResponseType result)
        {
            Assert.Equal(200, result.StatusCode);
            return JToken.FromObject(result.Data);
        }

        /// <summary>
        /// Each helper hands its lambda to _app.Call, typed by the service interface it needs.
        /// </summary>
        private Task<ResponseType> H(Func<IPlaceHolderService, Task<ResponseType>> call) => _app.Call(call);
        private Task<ResponseType> P(Func<IPoliceTemplateService, Task<ResponseType>> call) => _app.Call(call);
        private Task<ResponseType> C(Func<ICoverTemplateService, Task<ResponseType>> call) => _app.Call(call);
        private Task<ResponseType> M(Func<IMarketingLbraryService, Task<ResponseType>> call) => _app.Call(call);

        /// <summary>
        /// A fresh GUID in the email gives each call a distinct user with the shared password.
        /// </summary>
        private Task<User> NewUser() => _app.CreateUserAsync($"tpl-{Guid.NewGuid():N}@prms.test", Password);

        private async Task<Guid> NewPlaceHolder(User user, string name)
        {
            var result = await H(s => s.CreatePlaceHolder(new CreatePlaceHolderDto { Name = name }, user.Id));
            Assert.Equal(200, result.StatusCode);
            return ((PlaceHolder)result.Data).Id;
        }

        // A case of a report on a police template of the user's, made straight in the database.
        private Task<Guid> NewCase(User user, string extractedData) => _app.Call<PrmsDbContext, Guid>(async context =>
        {
            // Adding only the case inserts the template and report too, since EF Core adds the
            // entities reachable from it.
            var template = new PoliceTemplate { Name = "For case", FilePath = "police-templates/x.pdf", UserId = user.Id };
            var report = new Report { Name = "Report", FilePath = "reports/x.pdf", PoliceTemplate = template, UserId = user.Id, ReportDate = DateTime.UtcNow };
            var caseDetail = new Case { Report = report, CaseName = "Case 1", ExtractedData = extractedData };
            context.Cases.Add(caseDetail);
            await context.SaveChangesAsync();
            // The case's Id is read after SaveChangesAsync, by which time EF Core has filled it
            // in.
            return caseDetail.Id;
        });
    }
}

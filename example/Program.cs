// The library's caller, kept short: starts the services through AddBusinessLayer and walks one
// police report from upload to a finalized document.
using BusinessLayer;
using BusinessLayer.Services.AuthServices;
using BusinessLayer.Services.CoverTemplateService;
using BusinessLayer.Services.DashboardServices;
using BusinessLayer.Services.FileServices;
using BusinessLayer.Services.FinalizedDocumentsServices;
using BusinessLayer.Services.PlaceHolderServices;
using BusinessLayer.Services.PoliceTempalteServices;
using DataLayer.Dtos.CoverTemplateDto;
using DataLayer.Dtos.FileDto.FinalizeCaseDtos;
using DataLayer.Dtos.PlaceHolderDto;
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Dtos.ReportDto;
using DataLayer.Dtos.UserDto;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

if (args.Length != 2)
{
    Console.WriteLine("Usage: Example <police-report.pdf> <police-template.pdf>");
    return 2;
}

// ContentRootPath is set to the output folder so the host reads its configuration files from
// there, and AddBusinessLayer then takes ConnectionStrings:Default from that configuration.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
// Port 0 lets the system pick any free loopback port, so the host can start alongside other
// instances without a port clash.
builder.WebHost.UseUrls("http://127.0.0.1:0");
builder.Services.AddBusinessLayer(builder.Configuration);
var app = builder.Build();
// The database is dropped and rebuilt in a short-lived scope before the host starts, so each run
// begins with an empty schema and the lookups below by email, name or user find exactly one row.
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<PrmsDbContext>().Database;
    db.EnsureDeleted();
    db.EnsureCreated();
}
// StartAsync also starts the hosted services, among them the Hangfire server registered by
// AddBusinessLayer.
await app.StartAsync();

// One scope serves the rest of the run, so every Get<T> call shares the same scoped PrmsDbContext
// and repositories as the context used for the lookups below.
using var services = app.Services.CreateScope();
T Get<T>() => services.ServiceProvider.GetRequiredService<T>();
var context = Get<PrmsDbContext>();

var reportFile = Open(args[0]);
var templateFile = Open(args[1]);
foreach (var (path, file) in new[] { (args[0], reportFile), (args[1], templateFile) })
{
    // Open gives null for a missing path, so that case is checked before IsPdfFile; the host is
    // stopped before exiting with code 1.
    if (file == null || !Get<IReportService>().IsPdfFile(file))
    {
        Console.WriteLine(file == null ? $"File not found: {path}" : $"Not a PDF file: {path}");
        await app.StopAsync();
        return 1;
    }
}

// Register, verify and log in a firm user.
var auth = Get<IAuthservice>();
Console.WriteLine((await auth.RegisterUser(new User { FirstName = "Dana", LastName = "Reed", Email = "dana@firm.example", Password = "Firm-Pass1", FirmName = "Reed Law", Country = "USA", Phone = "+15550100" })).Title);
// SingleAsync throws unless registration left exactly one user with this email.
var userId = (await context.Users.SingleAsync(u => u.Email == "dana@firm.example")).Id;
Console.WriteLine((await auth.VerifyAccount(userId)).Title);
var login = await auth.Login(new LoginUserDto { Email = "dana@firm.example", Password = "Firm-Pass1" });
// login.Data is read through a JSON round trip into a dynamic object to get its token member;
// token[..16] below needs at least 16 characters.
string token = JsonConvert.DeserializeObject<dynamic>(JsonConvert.SerializeObject(login.Data)).token;
Console.WriteLine($"{login.Title} Token: {token[..16]}...");

// Placeholders and the police template that reads them.
var placeholders = Get<IPlaceHolderService>();
await placeholders.CreatePlaceHolder(new CreatePlaceHolderDto { Name = "Name" }, userId);
await placeholders.CreatePlaceHolder(new CreatePlaceHolderDto { Name = "Case No" }, userId);
var nameId = (await context.PlaceHolders.SingleAsync(p => p.UserId == userId && p.Name == "Name")).Id;
var caseNoId = (await context.PlaceHolders.SingleAsync(p => p.UserId == userId && p.Name == "Case No")).Id;
// A local function, so the police template and the cover template each get their own new
// CoordinateDto objects; each box is X2 - X1 = 400 - 150 = 250 wide and Y2 - Y1 = 140 - 110 = 30
// high, matching BoxWidth and BoxHeight.
List<CoordinateDto> Boxes() => new()
{
    new CoordinateDto { PlaceHolderId = nameId, PageNo = 1, X1 = 150, Y1 = 110, X2 = 400, Y2 = 140, CanvasWidth = 612, CanvasHeight = 792, BoxWidth = 250, BoxHeight = 30 },
    new CoordinateDto { PlaceHolderId = caseNoId, PageNo = 1, X1 = 150, Y1 = 150, X2 = 400, Y2 = 180, CanvasWidth = 612, CanvasHeight = 792, BoxWidth = 250, BoxHeight = 30 }
};
Console.WriteLine((await Get<IPoliceTemplateService>().UploadPoliceTemplate(
    new CreatePoliceTemplateDto { Name = "Accident report", PoliceTemplate = templateFile, Coordinates = Boxes() }, "", "police-templates", userId)).Title);
var templateId = (await context.PoliceTemplates.SingleAsync(t => t.UserId == userId)).Id;

// Upload the report: it is split into cases and their fields are read.
var upload = await Get<IReportService>().UploadReport(new UploadReportDto { PoliceTemplateId = templateId, Report = reportFile }, "reports", userId);
Console.WriteLine(upload.Title);
// Ordering by CaseName makes the printout and the choice of the first case below repeatable.
var cases = await context.Cases.Where(c => c.Report.UserId == userId).OrderBy(c => c.CaseName).ToListAsync();
foreach (var c in cases)
{
    // ExtractedData holds line breaks, which are turned into spaces to print each case on one
    // line.
    Console.WriteLine($"  Case {c.CaseName}: pages {c.Pages}, values {c.ExtractedData.Replace(Environment.NewLine, " ")}");
}

// The same PDF as a cover template, then finalize the first case with it as the cover letter.
templateFile = Open(args[1]);
Console.WriteLine((await Get<ICoverTemplateService>().UploadCoverTemplate(
    new CreateCoverTemplateDto { Name = "Cover letter", CoverTemplate = templateFile, Coordinates = Boxes() }, "cover-templates", userId)).Title);
var coverId = (await context.CoverTemplates.SingleAsync(t => t.UserId == userId)).Id;
var first = cases.First();
// Each entry names an Id together with its type, so the first case and the cover template uploaded
// above go in one request.
Console.WriteLine((await Get<IFileService>().FinalizeCase(new List<FinalizeCaseDto2>
{
    new() { Id = first.Id, type = "case", sequence = 0 },
    new() { Id = coverId, type = "covertemplate", sequence = 1 }
})).Title);

// Polls every 500 ms for up to two minutes until the case is marked downloadable; when time runs
// out the download is tried anyway and its status decides the exit code.
var until = DateTime.UtcNow.AddMinutes(2);
while (DateTime.UtcNow < until && !await context.Cases.AsNoTracking().AnyAsync(c => c.Id == first.Id && c.IsDownloadable))
{
    await Task.Delay(500);
}
var link = await Get<IFinalizedDocumentsService>().DownlaodSingleFile(first.Id, "case");
Console.WriteLine($"Finalized document: {link.Data}");

var stats = await Get<IDashboardService>().DashboardStats(null, null, null, userId);
Console.WriteLine($"Dashboard counts: {JsonConvert.SerializeObject(stats.Data)}");

await app.StopAsync();
// Exit code 0 only when the download answered 200, 1 otherwise, and 2 for wrong usage.
return link.StatusCode == 200 ? 0 : 1;

// Reads the whole file into memory and wraps it as an uploaded form file; Headers is set before
// ContentType because FormFile stores the content type in its header dictionary, which is null
// until assigned.
static IFormFile Open(string path)
{
    if (!File.Exists(path)) return null;
    var bytes = File.ReadAllBytes(path);
    return new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", Path.GetFileName(path))
    {
        Headers = new HeaderDictionary(),
        ContentType = "application/pdf"
    };
}

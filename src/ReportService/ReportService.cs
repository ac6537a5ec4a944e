/*
 * Splits an uploaded PDF report into one PDF per case and stores them. UploadReport first loads
 * the placeholder coordinates for the chosen template. ProcessReport then stores the whole PDF in
 * object storage. Under a process-wide lock, it starts the embedded Python engine, reads each
 * page's text with PyMuPDF (fitz), and begins a case wherever a "PAGE 1 OF n" marker appears. For
 * each case, SaveCase copies the pages with iTextSharp into a temp file, reads placeholder values
 * from regions of that file, and uploads it. The report record is written through the repository
 * only after every case upload succeeds.
 */
using DataLayer.Repository.ReportRepo;
using DataLayer.Dtos.ReportDto;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using EzPrms.Models;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Python.Runtime;
using System.Diagnostics;
using System.Text.RegularExpressions;
namespace BusinessLayer.Services.ReportService
{
    public class ReportService : IReportService
    {
        /// <summary>
        /// Static, so the DLL path is assigned once per process; it stays true after
        /// PythonEngine.Shutdown, so later reports keep the path and only call
        /// PythonEngine.Initialize again.
        /// </summary>
        private static bool _isPythonInitialized = false;
        // The engine is process-wide and shut down after each report, so one report at a time
        // uses it, from Initialize to Shutdown.
        private static readonly SemaphoreSlim _pythonLock = new SemaphoreSlim(1, 1);
        private readonly IReportRepository _reportRepository;
        private readonly IConfiguration _configuration;
        private readonly IObjectStorageService _objectStorageService;
        private readonly IWebHostEnvironment _environment;
        private readonly ILogger<ReportService> _logger;
        /// <summary>
        /// Numbers the cases of the report being processed; SaveCase increments it before its first
        /// await, so cases get 1, 2, 3 in page order, and ProcessReport resets it to 0 after the
        /// page loop.
        /// </summary>
        int CasesCounter = 0;
        public ReportService(IReportRepository reportRepository, IConfiguration configuration, IObjectStorageService objectStorageService, IWebHostEnvironment environment, ILogger<ReportService> logger)
        {
            _environment = environment;
            _logger = logger;
            _reportRepository = reportRepository;
            _configuration = configuration;
            _objectStorageService = objectStorageService;
        }
        /// <summary>
        /// A non-200 template lookup is returned unchanged, as is a failed ProcessReport response;
        /// the report record is written only after the PDF and every case were stored.
        /// </summary>
        public async Task<ResponseType> UploadReport(UploadReportDto uploadReportDto, string reportPath, Guid userId)
        {
            var template = await _reportRepository.GetCoordinatesForTemplate(uploadReportDto.PoliceTemplateId);
            if (template.StatusCode == StatusCodes.Status200OK)
            {
                // Data of a 200 answer is cast directly; any other type throws
                // InvalidCastException here.
                var coordinates = (List<Coordinate>)template.Data;
                var result = await ProcessReport(uploadReportDto, reportPath, coordinates);
                if (result.StatusCode == StatusCodes.Status200OK)
                {
                    return await _reportRepository.UploadReport(uploadReportDto, userId);
                }
                return result;

            }
            return template;
        }
        /// <summary>
        /// Only chooses which Python DLL to load, by hosting environment; the caller still calls
        /// PythonEngine.Initialize. A failure goes to the console and leaves the flag false, so the
        /// next report tries again.
        /// </summary>
        private void InitializePythonRunTime()
        {
            if (_isPythonInitialized)
            {
                return;
            }

            try
            {
                Runtime.PythonDLL = _environment.IsProduction() ? _configuration["PythonDll:DllPathProd"] : _configuration["PythonDll:DllPathDev"];
                _isPythonInitialized = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error initializing Python: " + ex.Message);
            }
        }
        /// <summary>
        /// A missing or null path does nothing, since File.Exists returns false for both; delete
        /// errors reach the caller.
        /// </summary>
        private void RemoveFileFromServer(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {

                throw;
            }
        }
        private async Task<ResponseType> ProcessReport(UploadReportDto uploadReportDto, string reportPath, List<Coordinate> coordinates)
        {
            // A timestamp suffix is added to the upload's name, e.g. scan.pdf becomes
            // scan_<yyyyMMddHHmmss>.pdf, and the case names are built from this name.
            string fileName = $"{Path.GetFileNameWithoutExtension(uploadReportDto.Report!.FileName)}_{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(uploadReportDto.Report!.FileName)}";
            uploadReportDto.FilePath = reportPath + "/" + fileName;
            // Save PDF to Bucket
            var result = await _objectStorageService.CreateObject(reportPath, uploadReportDto.Report, fileName, false);
            // Only a 500 from storage stops here; its message becomes the response title.
            if (result.StatusCode == 500)
            {
                ResponseType rt = new();
                rt.StatusCode = 500;
                rt.Title = result.Message;
                return rt;
            }
                uploadReportDto.ReportName = fileName;
                _logger.LogInformation("Report Saved");
                // Filled in page order as case markers are found.
                uploadReportDto.uploadCaseDtos = new List<UploadReportDto.UploadCaseDto>();

                // The case uploads are awaited once the engine is shut down: Initialize, every
                // Python call and Shutdown have to stay on one thread, so nothing is awaited between.
                List<Task> caseUploads = new List<Task>();
                string filePath = null;
                // Taken before the try so that the finally block releases only a lock that was
                // acquired.
                await _pythonLock.WaitAsync();
                // Timer for measuring Python initialization and processing
                var pythonInitStopwatch = Stopwatch.StartNew();

                try
                {
                    _logger.LogInformation("Initializing Python...");
                    InitializePythonRunTime();
                    // Started again for every report, since the finally block shuts it down;
                    // InitializePythonRunTime must have set the DLL path first.
                    PythonEngine.Initialize(); // This is where Python gets initialized!

                    _logger.LogInformation($"Python initialized in {pythonInitStopwatch.ElapsedMilliseconds} ms");

                    using (Py.GIL())
                    {
                        // Imported under the GIL just after start-up; ExtractTextFromPDF2 imports
                        // it again, which Python serves from its module cache.
                        dynamic fitz = Py.Import("fitz");

                        _logger.LogInformation($"fitz imported in {pythonInitStopwatch.ElapsedMilliseconds} ms");

                        // fitz.open and PdfReader both take a path, so the upload is copied to a
                        // temp file that the page loop, SaveCase and ExtractPdfPages all read.
                        filePath = Path.GetTempFileName();
                        using (var fileStream = new FileStream(filePath, FileMode.Create))
                        {
                            uploadReportDto.Report!.CopyTo(fileStream);
                        }
                        using (dynamic doc = fitz.open(filePath))
                        {
                            int totalCases = 0;
                            int totalPages = doc.page_count;
                            int pagesCount = 0;
                            // Matches markers such as "Page 2 of 5" or "PAGE:1OF3" in any letter
                            // case; only the first match on a page is used.
                            Regex regex = new Regex(@"PAGE\s?:?\s?(\d+)\s?OF\s?(\d+)", RegexOptions.IgnoreCase);
                                for (int pageNumber = 0; pageNumber < totalPages; pageNumber++)
                                {
                                pagesCount++;
                                using (dynamic page = doc[pageNumber])
                                    {
                                        string text = page.get_text();
                                        Match match = regex.Match(text);
                                        if (match.Success && match.Groups.Count >= 3)
                                        {
                                            int currentpage = int.Parse(match.Groups[1].Value);
                                            int numofpages = int.Parse(match.Groups[2].Value);
                                            // A case begins on a page marked 1 and is taken to
                                            // span the marker's total; pages marked 2 or higher
                                            // add nothing, so ranges come only from first pages.
                                            if (currentpage == 1)
                                            {
                                                UploadReportDto.UploadCaseDto caseObj = new();
                                                // start is 1-based, as iTextSharp expects: page
                                                // index 4 with "PAGE 1 OF 3" gives start 5 and end 4
                                                // + 3 = 7, so pages 5 to 7.
                                                int start = pageNumber + 1;
                                                int end = pageNumber + (numofpages);
                                                caseObj.Pages = $"{start}-{end}";
                                                // SaveCase returns at its first await, which is the
                                                // upload. The uploads are awaited below, and a
                                                // failure in any case fails the report.
                                                caseUploads.Add(SaveCase(filePath, start, end, fileName, caseObj, coordinates));
                                                uploadReportDto.uploadCaseDtos.Add(caseObj);
                                                totalCases += 1;
                                                pagesCount = 0;

                                            }
                                        }
                                    }
                                }
                            // Closed here, inside the using block, before the temp file is deleted
                            // below.
                            if (doc != null)
                            {
                                doc.close();
                                doc.Dispose();

                            }
                            _logger.LogInformation($"Doc closed in {pythonInitStopwatch.ElapsedMilliseconds} ms");

                            uploadReportDto.TotalCases = totalCases;
                            uploadReportDto.TotalPages = totalPages;
                            uploadReportDto.ReportDate = DateTime.UtcNow;
                            // Every SaveCase call has already taken its number by this point,
                            // because each one increments before its first await, so the reset
                            // only affects the next report on this instance.
                            CasesCounter = 0;
                        }
                        _logger.LogInformation("deleting temp file");
                        // Deleting before the uploads finish works because each SaveCase has
                        // already copied its pages into its own temp file before its first await.
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                        _logger.LogInformation($"temp file deleted in {pythonInitStopwatch.ElapsedMilliseconds} ms");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    // Returning here still runs the finally block; case uploads that were already
                    // started are not awaited on this path.
                    return new ResponseType() { StatusCode = 500, Title = ex.Message };
                }
                finally
                {
                    // Runs on both the success and the failure path, so the next report
                    // initialises Python again.
                    PythonEngine.Shutdown(); // Ensure Python shuts down
                    _pythonLock.Release();
                    // filePath is still null if the failure came before the temp file was created,
                    // and RemoveFileFromServer then does nothing.
                    RemoveFileFromServer(filePath);
                }
                try
                {
                    // Awaiting WhenAll rethrows the first failed upload's exception, whose message
                    // becomes the 500 title, and UploadReport then does not record the report.
                    await Task.WhenAll(caseUploads);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return new ResponseType() { StatusCode = 500, Title = ex.Message };
                }
                // Data is the same DTO, now holding the case list, names, paths and totals, which
                // UploadReport writes through the repository.
                return new ResponseType() { StatusCode = StatusCodes.Status200OK, Title = "File uploaded successfully.", Data = uploadReportDto };
        }
        /// <summary>
        /// Splits on single spaces, so empty pieces are kept: "JOHN DOE " from ExtractTextFromPDF2
        /// splits into "JOHN", "DOE" and "", and joins back as "John Doe " with the trailing space.
        /// </summary>
        static string CapitalizeEachWord(string input)
        {
            string[] words = input.Split(' ');

            for (int i = 0; i < words.Length; i++)
            {
                words[i] = words[i].Trim().ToLower();
                words[i] = CapitalizeWord(words[i]);
            }

            return string.Join(" ", words);
        }
        /// <summary>
        /// Upper-cases only the first character, using the current culture; null or empty input is
        /// returned as it is.
        /// </summary>
        static string CapitalizeWord(string word)
        {
            if (string.IsNullOrEmpty(word))
                return word;

            char[] chars = word.ToCharArray();
            chars[0] = char.ToUpper(chars[0]);

            return new string(chars);
        }
        /// <summary>
        /// Everything before the upload's await runs synchronously on the caller's thread while it
        /// holds the GIL, so the Python calls in ExtractTextFromPDF2 run while the engine is up.
        /// Only the upload runs after ProcessReport shuts Python down.
        /// </summary>
        private async Task SaveCase(string filePath, int startPage, int endPage, string reportName, UploadReportDto.UploadCaseDto caseObj, List<Coordinate> coordinates)
        {
            CasesCounter++;
            var casesPath = _configuration["FilePaths:Cases"];
            // Made of the report name, which already carries a timestamp, then another timestamp
            // and the case number, e.g. scan_<ts>_<ts>_Case-2.pdf.
            string fileName = $"{Path.GetFileNameWithoutExtension(reportName)}_{DateTime.Now:yyyyMMddHHmmss}_Case-{CasesCounter}{Path.GetExtension(reportName)}";
            caseObj.CaseName = fileName;
            caseObj.FilePath = casesPath + "/" + fileName;
            string tempPath = Path.GetTempPath();
            // Each case gets its own temp file named after the case; the regions are read from it
            // and it is the file uploaded.
            string tempFilePath = Path.Combine(tempPath, fileName);
            try
            {
                using (var pdfStream = ExtractPdfPages(filePath, startPage, endPage))
                {

                    // Write to a file in the temp directory
                    byte[] destDoc = pdfStream.ToArray();
                    File.WriteAllBytes(tempFilePath, destDoc);
                }
                // Regions are read from the split case file, so PageNo counts from the case's
                // first page, not from the report's.
                foreach (var item in coordinates)
                {
                    // Case No is kept as extracted, trailing space included, while Name and all
                    // other placeholders are title-cased; a repeated placeholder name overwrites
                    // the earlier value in extracteddata.
                    if (item.PlaceHolder.Name == "Case No")
                    {
                        var caseno = ExtractTextFromPDF2((float)item.X1!, (float)item.Y1!, (float)item.X2!, (float)item.Y2!, (float)item.CanvasWidth!, (float)item.CanvasHeight!, tempFilePath, item.PageNo);
                        caseObj.extracteddata[item.PlaceHolder.Name] = caseno;
                        caseObj.CaseNo = caseno;
                    }
                    else if (item.PlaceHolder.Name == "Name")
                    {
                        var name = CapitalizeEachWord(ExtractTextFromPDF2((float)item.X1!, (float)item.Y1!, (float)item.X2!, (float)item.Y2!, (float)item.CanvasWidth!, (float)item.CanvasHeight!, tempFilePath, item.PageNo));
                        caseObj.extracteddata[item.PlaceHolder.Name] = name;
                        caseObj.ClientName = name;
                    }
                    else
                    {
                        var value = CapitalizeEachWord(ExtractTextFromPDF2((float)item.X1!, (float)item.Y1!, (float)item.X2!, (float)item.Y2!, (float)item.CanvasWidth!, (float)item.CanvasHeight!, tempFilePath, item.PageNo));
                        caseObj.extracteddata[item.PlaceHolder.Name] = value;
                    }
                }
                using (var fileStream = new FileStream(tempFilePath, FileMode.Open, FileAccess.ReadWrite))
                {
                    // Wraps the temp file as an IFormFile so that the same CreateObject used for
                    // the whole report can upload it; the await sits inside the using, so the
                    // stream stays open until the upload ends.
                    IFormFile destFile = new FormFile(fileStream, 0, fileStream.Length, fileName, Path.GetFileName(tempFilePath))
                    {
                        Headers = new HeaderDictionary(),
                        ContentType = "application/pdf" // For PDF files
                    };

                    var result = await _objectStorageService.CreateObject(casesPath, destFile, fileName, false);
                    // Any non-200 result becomes an IOException, which faults this task and so
                    // fails the whole report at Task.WhenAll.
                    if (result.StatusCode != 200)
                    {
                        throw new IOException(result.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                // Cleanup the temporary file
                try
                {
                    // Delete errors are swallowed so that a cleanup failure does not replace the
                    // upload's result or exception.
                    if (System.IO.File.Exists(tempFilePath))
                        System.IO.File.Delete(tempFilePath);
                }
                catch (Exception ex)
                {
                }
            }
        }
        /// <summary>
        /// Copies the inclusive, 1-based page range into a new in-memory PDF; a range of 5 to 7
        /// gives a three-page document. The caller reads the bytes with ToArray.
        /// </summary>
        private MemoryStream ExtractPdfPages(string filePath, int startPage, int endPage)
        {
            MemoryStream memoryStream = new MemoryStream();

            try
            {
                using(PdfReader reader = new PdfReader(filePath))
                {
                    using(iTextSharp.text.Document document = new iTextSharp.text.Document())
                    {
                        using(PdfCopy pdfCopy = new PdfCopy(document, memoryStream))
                        {
                            document.Open();

                            // Every page in the range must exist in the source. A marker total
                            // that runs past the end of the document throws, and the catch below
                            // passes the error on, so the report fails.
                            for (int page = startPage; page <= endPage; page++)
                            {
                                PdfImportedPage pdfImportedPage = pdfCopy.GetImportedPage(reader, page);
                                pdfCopy.AddPage(pdfImportedPage);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return memoryStream;
        }
        /// <summary>
        /// Needs an initialized engine and the GIL held by the caller, which is the case when it is
        /// reached from SaveCase's synchronous part.
        /// </summary>
        private static string ExtractTextFromPDF2(float x1, float y1, float x2, float y2, float canvas_width, float canvas_height, string filePath, int pageNo)
        {
            dynamic fitz = Py.Import("fitz");
            // PageNo is taken as 1-based, but 0 also means the first page: 0 and 1 both give index
            // 0, and 3 gives index 2.
            pageNo = pageNo == 0 ? pageNo : pageNo - 1;
            dynamic doc = fitz.fitz.open(filePath);
            dynamic page = doc[pageNo]; // Access the requested page
            // mediabox[2] and mediabox[3] are the box's right and bottom edges, used here as width
            // and height.
            float pageWidth = page.mediabox[2]; // Get PDF width
            float pageHeight = page.mediabox[3]; // Get PDF height

            //Get Actual X and Y Coordinates of Pdf from a Css View port coordinate system
            // x1 & y1 are the start coordinates from cropper that are sent from portal
            // x2 & y2 are the wnd coordinates from cropper that are sent from portal
            // the canvas with & height is also sent from portal to convert the given point to an actual pdf height
            float realX1 = x1 / canvas_width * pageWidth;
            // Scales canvas pixels to PDF points: with a 612-point-wide page on an 800-pixel
            // canvas, x1 = 200 becomes 200 / 800 * 612 = 153.
            float realY1 = y1 / canvas_height * pageHeight;
            float realX2 = x2 / canvas_width * pageWidth;
            float realY2 = y2 / canvas_height * pageHeight;
            string caseText = "";
            // find a list of words given start and end coordinate points
            foreach (dynamic word in page.get_text("words"))
            {
                float wordX0 = word[0];
                float wordY0 = word[1];
                // A word counts when its top-left corner (x0, y0 of the PyMuPDF word tuple) lies
                // in the scaled box, even if the rest of it runs outside; matches are joined in
                // PyMuPDF's word order, each followed by a space, and no match gives an empty
                // string.
                if (realX1 <= wordX0 && wordX0 <= realX2 && realY1 <= wordY0 && wordY0 <= realY2)
                {
                    caseText += (string)word[4] + " ";
                }
            }
            if (doc != null)
            {
                doc.close();
                doc.Dispose();

            }
            return caseText;
        }
        private void VerifyOrCreateDirectory(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
        /// <summary>
        /// Writes a file to local disk under reportPath with the same timestamped naming as
        /// ProcessReport; a null file still returns 200 with an empty path in Data, and any I/O
        /// error becomes a 500 carrying the message.
        /// </summary>
        private ResponseType SaveReport(IFormFile file, string reportPath)
        {
            try
            {
                VerifyOrCreateDirectory(reportPath);
                string filePath = string.Empty;
                if (file != null)
                {
                    string fileName = $"{Path.GetFileNameWithoutExtension(file.FileName)}_{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(file.FileName)}";
                    filePath = Path.Combine(reportPath, fileName);
                    using (var stream = new FileStream(filePath, FileMode.Create))
                    {
                        file.CopyTo(stream);
                    }
                }
                return new ResponseType() { StatusCode = StatusCodes.Status200OK, Title = "File Saved", Data = filePath };
            }
            catch (Exception ex)
            {
                return new ResponseType() { StatusCode = 500, Title = ex.Message };
            }
        }

        public bool IsPdfFile(IFormFile file)
        {
            if (file == null)
            {
                return false;
            }
           
            // Only the extension is compared, ignoring case, so "a.PDF" passes and the file's
            // content is not inspected.
            return string.Equals(Path.GetExtension(file.FileName), ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Passes the id straight to the repository and returns its response.
        /// </summary>
        public async Task<ResponseType> Cancel(Guid ReportId)
        {
            return await _reportRepository.Cancel(ReportId);
        }

        /// <summary>
        /// Passes the DTO and user id straight to the repository and returns its response.
        /// </summary>
        public async Task<ResponseType> Avoid(AvoidReportDto dto, Guid userId)
        {
            return await _reportRepository.Avoid(dto, userId);
        }
    }
}

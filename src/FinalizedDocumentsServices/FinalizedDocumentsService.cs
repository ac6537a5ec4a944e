/*
 * Serves finalized case documents for a user or report: listing and single-file lookups go
 * straight to the repository, while bulk download and CSV export do their own work. Bulk download
 * asks the repository for a report's case file paths, merges those PDFs into one temporary file,
 * uploads it to object storage, then points the report at the new object and drops the old one.
 * CSV export reads the report's finalized cases directly through the database context and flattens
 * each case's JSON fields into dynamic rows for CsvHelper. Between helpers, failure is signalled
 * by the string "false"; callers receive a ResponseType status code.
 */
using DataLayer.Models;
using DataLayer.Repository.FinalizedDocumentsRepo;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using iTextSharp.text.pdf;
using iTextSharp.text;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Dynamic;
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;

namespace BusinessLayer.Services.FinalizedDocumentsServices
{
    public class FinalizedDocumentsService : IFinalizedDocumentsService
    {
        private readonly IFinalizedDocumentsRepo _finalizedDocumentsRepo;
        private readonly IConfiguration _configuration;
        private readonly IObjectStorageService _objectStorageService;
        /// <summary>
        /// Used only by the CSV export, which queries reports and cases here instead of through the
        /// repository.
        /// </summary>
        private readonly PrmsDbContext _context;

        public FinalizedDocumentsService(IFinalizedDocumentsRepo finalizedDocumentsRepo, IConfiguration configuration, IObjectStorageService objectStorageService, PrmsDbContext context)
        {
            _finalizedDocumentsRepo = finalizedDocumentsRepo;
            _configuration = configuration;
            _objectStorageService = objectStorageService;
            _context = context;
        }

        /// <summary>
        /// Filtering, paging and the response shape are all decided by the repository.
        /// </summary>
        public async Task<ResponseType> GetAllFinalizedDocuments(Guid userId, int pageNo, int pageSize, string fileName, DateTime? finalizedDate, string templateName)
        {
            return await _finalizedDocumentsRepo.GetAllFinalizedDocuments(userId, pageNo, pageSize, fileName, finalizedDate, templateName);
        }

        /// <summary>
        /// The repository returns the literal string "false" when no file matches, so any other
        /// string is treated as found and handed back as Data. Exceptions produce a 500 with the
        /// message in Data and no Title.
        /// </summary>
        public async Task<ResponseType> DownlaodSingleFile(Guid caseId, string type)
        {
            try
            {
                string result = await _finalizedDocumentsRepo.GetFinalizedDocumentLinkById(caseId, type);
                if (result != "false")
                {
                    return new ResponseType { StatusCode = 200, Title = "File found.", Data = result };
                }
                else
                {
                    return new ResponseType { StatusCode = 404, Title = "File not found." };
                }
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Data = ex.Message };
            }
        }

        /// <summary>
        /// The upload must succeed before the report's old bulk object is removed, so a failed
        /// merge or upload leaves the previous bulk file and path untouched and returns 409. If no
        /// paths come back and the type is not one of the three listed, control falls through to
        /// the final "Report not found." 404.
        /// </summary>
        public async Task<ResponseType> DownloadBulkDocuments(Guid reportId, string type)
        {
            Report report = await _finalizedDocumentsRepo.GetReportAsync(reportId);
            if (report != null)
            {
                List<string> paths = await _finalizedDocumentsRepo.GetFinalizedCasesLinks(reportId, type);
                if (paths.Count > 0)
                {
                    string mergedTempPath = this.MergePDFs(paths);
                    if (mergedTempPath != "false")
                    {
                        string finalizedPath = _configuration["FilePaths:FinalizedBulkCases"];

                        var finalPath = await SaveFinalizedCaseToServer(mergedTempPath, finalizedPath);

                        if(finalPath  != "false") 
                        {
                            //clear the existing file
                            if (report.BulkFilePath != null)
                            {
                                await _objectStorageService.RemoveObject(report.BulkFilePath);
                            }
                            // The report keeps only the newest bulk path; it is saved after the
                            // old object is removed.
                            report.BulkFilePath = finalPath;
                            await _finalizedDocumentsRepo.UpdateReportAsync(report);
                            return new ResponseType { StatusCode = 200, Title = "Bulk report found.", Data = await _objectStorageService.GetObject(finalPath, 30) };
                        }
                    }
                    return new ResponseType { StatusCode = 409, Title = "Error while merging The cases." };


                }
                else
                {
                    if (type == "marketinglibrary")
                    {
                        return new ResponseType { StatusCode = 404, Title = "No marketing libraries found!" };
                    }
                    else if (type == "coverletter")
                    {
                        return new ResponseType { StatusCode = 404, Title = "No cover letters found!" };
                    }
                    else if (type == "case") 
                    {
                        return new ResponseType { StatusCode = 404, Title = "No cases found! Please try again later." };
                    }
                }
            }
            return new ResponseType { StatusCode = 404, Title = "Report not found." };
        }

        /// <summary>
        /// Wraps the merged temporary PDF as an uploaded form file and stores it under the
        /// configured folder, returning the object path or "false" on any exception. Example:
        /// folder "bulk" and temp file "a1b2c3d4.e5f.pdf" give "bulk/a1b2c3d4.e5f.pdf".
        /// </summary>
        private async Task <string> SaveFinalizedCaseToServer(string tempFilePath, string finalizedPath)
        {
            try
            {
                using (var fileStream = new FileStream(tempFilePath, FileMode.Open, FileAccess.ReadWrite))
                {
                    // Create a FormFile
                    var formFile = new FormFile(
                        baseStream: fileStream,
                        baseStreamOffset: 0,
                        length: fileStream.Length,
                        name: "bulkFinalized",
                        fileName: Path.GetFileName(tempFilePath)
                    )
                    {
                        Headers = new HeaderDictionary(),
                        ContentType = "application/pdf"
                    };

                    // The object name reuses the random temporary file name, so each merge gets
                    // its own object path.
                    string fileName = formFile.FileName?? "";
                    string path = finalizedPath + "/" + fileName;
                    await _objectStorageService.CreateObject(path, formFile);
                    return path;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return "false";
            }
            finally
            {
                // Delete the temporary file
                if (System.IO.File.Exists(tempFilePath))
                {
                    // The using block inside try has already closed the stream when finally runs,
                    // so the temporary file can be deleted whether the upload succeeded or not.
                    System.IO.File.Delete(tempFilePath);
                }
            }
        }
        
        /// <summary>
        /// Copies every page of each input PDF, in list order, into one new file in the system temp
        /// folder and returns its path. Any exception from reading or writing returns "false"
        /// instead of propagating.
        /// </summary>
        public string MergePDFs(List<string> inputPdfPaths)
        {
            try
            {
                // Specify the path to the temporary directory and the output file path
                string tempPath = Path.GetTempPath();
                // GetRandomFileName includes its own extension, so appending ".pdf" gives names
                // like "x7k2p9qa.m3z.pdf".
                string tempFileName = Path.GetRandomFileName();  // Generate a unique file name

                string outputPdfPath = Path.Combine(tempPath, tempFileName + ".pdf");
                Console.WriteLine(tempPath);
                Console.WriteLine(outputPdfPath);


                using (var output = new FileStream(outputPdfPath, FileMode.Create))
                {
                
                    Document document = new Document();
                    PdfCopy pdfCopy = new PdfCopy(document, output);
                    document.Open();

                    foreach (string pdfPath in inputPdfPaths)
                    {
                        PdfReader reader = new PdfReader(pdfPath);
                        // iTextSharp numbers pages from 1, so the loop runs through NumberOfPages
                        // inclusive; a 3-page input adds pages 1, 2 and 3.
                        for (int i = 1; i <= reader.NumberOfPages; i++)
                        {
                            PdfImportedPage page = pdfCopy.GetImportedPage(reader, i);
                            pdfCopy.AddPage(page);
                        }
                        reader.Close();
                    }

                    // Closing the document finishes writing the PDF while the FileStream is still
                    // open; the using then disposes the stream.
                    document.Close();
                }
                return outputPdfPath;
            }
            catch (Exception)
            {
                return "false";
            }
        }

        /// <summary>
        /// A pass-through like the paged listing above, without the date and template filters.
        /// </summary>
        public async Task<ResponseType> GetAllFinalizedIndividualDocuments(Guid userId, int pageNo, int pageSize, string fileName)
        {
            return await _finalizedDocumentsRepo.GetAllFinalizedIndividualDocuments(userId, pageNo, pageSize, fileName);
        }

        /// <summary>
        /// Builds one CSV row per finalized case plus one row per entry of its extra data, and
        /// returns the CSV text as Data. A missing report or a report with no finalized cases gives
        /// 404; any parse or write error gives 500 with the message as Title.
        /// </summary>
        public async Task<ResponseType> ExportExcellData(Guid reportId)
        {
            ResponseType response = new ResponseType();
            try
            {
                // The filtered Include loads only cases whose status is Finalized, so other cases
                // never reach the export.
                var data = await _context.Reports
                .Include(r => r.Cases.Where(c => c.Status == EzPrms.Models.Utils.CaseFinalizationEnum.Finalized))
                .FirstOrDefaultAsync(r => r.Id == reportId);

                if (data == null || data.Cases.Count == 0)
                {
                    response.StatusCode = 404;
                    response.Title = "No data found.";
                    return response;
                }

                var ResponseData = new List<dynamic>();
                foreach (var record in data.Cases)
                {
                    dynamic expando = new ExpandoObject();
                    // The name splits at the first space: "Ann Marie Lee" gives FirstName "Ann"
                    // and LastName "Marie Lee", "Ann" gives "Ann" and "", and null gives "" and
                    // "".
                    expando.FirstName = !string.IsNullOrWhiteSpace(record.ClientName) && record.ClientName.Contains(' ')
                    ? record.ClientName.Split(' ')[0]
                    : record.ClientName??"";


                    expando.LastName = !string.IsNullOrWhiteSpace(record.ClientName) && record.ClientName.Contains(' ')
                    ? string.Join(" ", record.ClientName.Split(' ').Skip(1))
                    : "";

                    // A case with Pages 3 shows "Page# 3".
                    expando.Pages = $"Page# {record.Pages}";

                    // ExtractedData must be a JSON object. Every key except "id" and "case no"
                    // (matched in any case) becomes a column holding the value's text, and a key
                    // named FirstName, LastName or Pages overwrites the value set above.
                    var parsedData = JObject.Parse(record.ExtractedData);

                    foreach (var property in parsedData)
                    {
                        if( property.Key.ToLower() != "id" && property.Key.ToLower() != "case no")
                        {
                            IDictionary<string, object> expandoDictionary = expando;
                            expandoDictionary[property.Key] = property.Value.ToString();
                        }
                    }
                    ResponseData.Add(expando);

                    // ExtraData must be a JSON array; an empty array adds no rows, and each
                    // element adds one row placed after its case's row.
                    JArray extraJsonArray = JArray.Parse(record.ExtraData);

                    if (extraJsonArray.Any())
                    {
                        // This is the first row of the whole export, the first case's row, not the
                        // row of the current case.
                        var firstElement = ResponseData.FirstOrDefault();

                        foreach (var extraJson in extraJsonArray)
                        {
                            dynamic extraExpando = new ExpandoObject();
                            // The row starts with the first row's columns, which the CSV header
                            // follows, so its values land under their own names.
                            foreach (var key in ((IDictionary<string, object>)firstElement).Keys)
                            {
                                ((IDictionary<string, object>)extraExpando)[key] = "";
                            }

                            // Each array element must be a JSON object whose values convert to
                            // strings; the dictionary then drives both the name lookup and the
                            // column copy below.
                            IDictionary<string, string> extraObject = ((JObject)extraJson).ToObject<IDictionary<string, string>>();
                            // The lookup is case-sensitive, so only the exact key "Name" fills
                            // FirstName and LastName. Without it, the name columns stay empty.
                            if (extraObject.TryGetValue("Name", out string name))
                            {
                                extraExpando.FirstName = !string.IsNullOrWhiteSpace(name) && name.Contains(' ')
                                ? name.Split(' ')[0]
                                : name??"";


                                extraExpando.LastName = !string.IsNullOrWhiteSpace(name) && name.Contains(' ')
                                ? string.Join(" ", name.Split(' ').Skip(1))
                                : "";
                            }
                            else
                            {
                                Console.WriteLine("The key 'name' does not exist.");
                            }
                            // Extra rows repeat the page label of the case they come from.
                            extraExpando.Pages = $"Page# {record.Pages}";

                            foreach (var property in extraObject)
                            {
                                // The same "id" and "case no" exclusion applies here, and keys may
                                // overwrite the name and page columns just set.
                                if (property.Key.ToLower() != "id" && property.Key.ToLower() != "case no")
                                {
                                    IDictionary<string, object> extraExpandoDictionary = extraExpando;
                                    extraExpandoDictionary[property.Key] = property.Value.ToString();
                                }
                            }
                            ResponseData.Add(extraExpando);
                        }
                        
                    }
                }
                // The rows have varying columns, so the CSV layout depends on how CsvHelper
                // handles dynamic records, as the comment above the key copy describes.
                var csvData = WriteCsv(ResponseData);
                response.StatusCode = 200;
                response.Title = "Data found.";
                response.Data = csvData;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Title = ex.Message;
                return response;
            }
        }
         
        /// <summary>
        /// Writes the records as comma-separated text using invariant culture, so numbers and dates
        /// are formatted the same on every machine. The catch rethrows unchanged, leaving
        /// ExportExcellData to turn any error into a 500.
        /// </summary>
        private string WriteCsv(IEnumerable<dynamic> data)
        {
            try
            {
                // Configure CSV output settings to include headers
                var config = new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    Delimiter = ",",
                    
                };

                using (var writer = new StringWriter())
                using (var csv = new CsvWriter(writer, config, leaveOpen: false))
                {
                    // Write the CSV headers and records
                    csv.WriteRecords(data);

                    // Return the CSV content as a string
                    return writer.ToString();
                }
            }
            catch (Exception) 
            {
                throw;
            }
        }
    }
}

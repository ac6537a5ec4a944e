using DataLayer.Dtos.DownloadDtos;
using DataLayer.Repository.DownloadRepo;
using DataLayer.Utils.ObjectStorage;
using DataLayer.Utils;
using EzPrms.Models;
using Hangfire;
using iTextSharp.text.pdf;
using iTextSharp.text;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;


namespace BusinessLayer.Services.DownloadServices
{
    public class DownloadService : IDownloadService
    {
        private readonly IDownloadRepository _downloadRepository;
        private readonly IObjectStorageService _objectStorageService;
        private readonly IConfiguration _config;


        public DownloadService(IDownloadRepository downloadRepository, IObjectStorageService objectStorageService, IConfiguration config)
        {
            _downloadRepository = downloadRepository;
            _objectStorageService = objectStorageService;
            _config = config;
        }

        public async Task<ResponseType> DownloadPoliceReport(DownloadPoliceReportDto downloadPoliceReportDto)
        {
            return await _downloadRepository.DownloadPoliceReport(downloadPoliceReportDto);
        }

        /// <summary>
        /// Stamps case data onto the template at its stored coordinates. If the coordinate lookup
        /// isn't 200, it falls back to the repository's own download.
        /// </summary>
        public async Task<ResponseType> DownloadCoverLetter(DownloadCoverLetterDto downloadCoverLetterDto)
        {
            var coordinatesResponse =
                await _downloadRepository.GetCoordinatesForCoverTemplate(
                    downloadCoverLetterDto.CoverTemplateId);

            if (coordinatesResponse.StatusCode == 200)
            {
                var coordinates = (List<Coordinate>)coordinatesResponse.Data;

                // Retrieve the case using the provided case ID
                var getCase = await _downloadRepository.GetCaseAsync(downloadCoverLetterDto.CaseId);

                if (getCase == null)
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Title = "Case not found."
                    };
                }

                // Extract data from the case (assuming the case contains a JSON field with data)
                var extractedData = JObject.Parse(getCase.ExtractedData);  // Assuming 'ExtractedData' contains a JSON string

                var coverTemplate = await _downloadRepository.GetCovertemplateAsync(downloadCoverLetterDto.CoverTemplateId);
                // WriteTextOnPdf fetches this value over HTTP, so GetObject must return a URL that
                // can be downloaded.
                var coverTempaltePath= await _objectStorageService.GetObject(coverTemplate.FilePath);
                // Call the method to overlay the text from the case on the PDF
                var tempCoverTemplatePath = await WriteTextOnPdf(
                    coverTempaltePath,
                    coordinates,
                    extractedData  // Pass the case data to the method
                );

                // The configured prefix becomes the storage key folder. The '!' only silences the
                // nullable warning.
                string finalizedPath = _config["FilePaths:CoverTemplates"]!;

                //updating the status in case table
                //Saving the modified cover Template in Server Folder
                var finalPath = await SaveFinalizedCaseToServer(tempCoverTemplatePath, finalizedPath);
                // Both helpers return "false" on failure. A "false" from WriteTextOnPdf makes the
                // save fail too, because no file has that name, so either failure ends in the 500
                // below.
                if (finalPath != "false")
                {
                    // The case's previous letter is removed before the new key replaces it.
                    if (!string.IsNullOrEmpty(getCase.CoverTempaltePath))
                    {
                        _objectStorageService.RemoveObject(getCase.CoverTempaltePath);
                    }
                    getCase.CoverTempaltePath = finalPath;
                    await _downloadRepository.UpdateCaseAsync(getCase);
                }
                else
                {
                    return new ResponseType
                    {
                        StatusCode = 500,
                        Title = "Error while generating the cover letter."
                    };
                }

                if (File.Exists(tempCoverTemplatePath))
                {
                    File.Delete(tempCoverTemplatePath);
                }

                return new ResponseType
                {
                    StatusCode = 200,
                    Title = "Cover letter downloaded successfully.",
                    Data = await _objectStorageService.GetObject(finalPath)
                };
            }
            else
            {
                return await _downloadRepository.DownloadCoverLetter(downloadCoverLetterDto);
            }
        }

        /// <summary>
        /// Uploads the temp PDF as finalizedPath + "/" + its random file name. The temp file is
        /// deleted whether or not the upload succeeds.
        /// </summary>
        private async Task<string> SaveFinalizedCaseToServer(string tempFilePath, string finalizedPath)
        {
            try
            {
                using var fileStream = new FileStream(tempFilePath, FileMode.Open, FileAccess.ReadWrite);
                var file = new FormFile(fileStream, 0, fileStream.Length, "Cover Template", Path.GetFileName(tempFilePath))
                {
                    Headers = new HeaderDictionary(),
                    ContentType = "application/pdf"
                };
                var fileName = file.FileName ?? "";

                // For example, "covers" and "/tmp/ab12cd.pdf" give the key "covers/ab12cd.pdf".
                var resultKey = finalizedPath + "/" + fileName;
                await _objectStorageService.CreateObject(resultKey, file);

                return resultKey;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return "false";
            }
            finally
            {
                // The 'using var' stream is disposed at the end of the try block, before this
                // runs, so the file is no longer open when it is deleted.
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
            }
        }


        /// <summary>
        /// Returns the path of a new temp PDF, which the caller must delete, or "false" on any
        /// error.
        /// </summary>
        private async Task<string> WriteTextOnPdf(string coverTemplateUrl, List<Coordinate> coordinates, JObject extractedData)
        {
            // Get temporary directory path
            string tempPath = Path.GetTempPath();

            // Generate a random file name
            string randomFileName = Path.GetRandomFileName();

            // Combine the temporary path with the random file name and add the .pdf extension
            string outputPdfPath = Path.Combine(tempPath, randomFileName + ".pdf");

            try
            {
                // Download the PDF from the given URL
                using (HttpClient httpClient = new HttpClient())
                {
                    byte[] pdfBytes = await httpClient.GetByteArrayAsync(coverTemplateUrl);

                    using (MemoryStream memoryStream = new MemoryStream(pdfBytes))
                    {
                        using (FileStream fileStream = new FileStream(outputPdfPath, FileMode.Create, FileAccess.Write))
                        {
                            var pdfReader = new PdfReader(memoryStream);
                            // The stamper writes the stamped copy into fileStream. Its Close call
                            // below must come before the reader is closed and before the stream is
                            // disposed.
                            var pdfStamper = new PdfStamper(pdfReader, fileStream);

                            // Sort coordinates in descending order based on CreatedAt property
                            var sortedCoordinates = coordinates.OrderByDescending(x => x.CreatedAt);

                            // Keep track of placeholders starting with "location" or "address"
                            var locationOrAddressPlaceholders = new List<string>();

                            // Iterate over sorted coordinates and overlay the text
                            foreach (var coordinate in sortedCoordinates)
                            {
                                // Coordinates pointing outside pages 1..NumberOfPages are skipped
                                // silently.
                                if (coordinate.PageNo >= 1 && coordinate.PageNo <= pdfReader.NumberOfPages)
                                {
                                    BaseFont baseFont;
                                    var overlayPdf = pdfStamper.GetOverContent(coordinate.PageNo);
                                    overlayPdf.BeginText();

                                    // Set font size and style based on the placeholder
                                    var placeholderNameNormal = coordinate.PlaceHolder.Name.ToLower();
                                    // Matching is case-insensitive, but the data lookups below use
                                    // the original Name, so the JSON key must match exactly.
                                    switch (placeholderNameNormal)
                                    {
                                        case "name":
                                        case "city":
                                        case "address":
                                        case "zipcode":
                                        case "state":
                                        case "zip code":
                                        case "city, state, zipcode":
                                        case "city,state,zipcode":
                                            // Because the list is sorted newest first, the newest
                                            // coordinate of each of these names is drawn bold at
                                            // 14.5. Older duplicates fall back to 8.5.
                                            if (!locationOrAddressPlaceholders.Contains(coordinate.PlaceHolder.Name.ToLower()))
                                            {
                                                locationOrAddressPlaceholders.Add(coordinate.PlaceHolder.Name.ToLower());
                                                baseFont = BaseFont.CreateFont("Helvetica-Bold", BaseFont.CP1252, false);
                                                overlayPdf.SetFontAndSize(baseFont, 14.5f); // Set a larger font size for the first placeholder
                                            }
                                            else
                                            {
                                                baseFont = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                                                overlayPdf.SetFontAndSize(baseFont, 8.5f); // Set the regular font size for additional placeholders

                                                // A repeated "name" gets a trailing comma and is
                                                // drawn here. The continue skips the shared drawing
                                                // code below.
                                                if (coordinate.PlaceHolder.Name.ToLower() == "name")
                                                {
                                                    // Extract the value of the name element from the data
                                                    // (null when the data has no name element, which is then not shown below),
                                                    // add a comma after name
                                                    var nameElement = extractedData[coordinate.PlaceHolder.Name]?.Value<string>().Trim();
                                                    nameElement = nameElement + ",";

                                                    // Define the offsets to adjust the position
                                                    float nameXOffset = -40f; // Adjust horizontal position
                                                    float nameYOffset = -8f; // Adjust vertical position

                                                    // Calculate the adjusted text position
                                                    float adjustedX = ((float)coordinate.X1 + (float)coordinate.X2) / 2 + nameXOffset;
                                                    float adjustedY = (float)coordinate.CanvasHeight - ((float)coordinate.Y1 + (float)coordinate.Y2) / 2 + nameYOffset;

                                                    // Set the adjusted text position
                                                    overlayPdf.SetTextMatrix(adjustedX, adjustedY);

                                                    // If the name element is found in the data, overlay it on the PDF
                                                    if (extractedData.ContainsKey(coordinate.PlaceHolder.Name))
                                                    {
                                                        overlayPdf.ShowText(nameElement);
                                                    }

                                                    // EndText must come before the continue, or the
                                                    // BeginText above would stay unbalanced.
                                                    overlayPdf.EndText();
                                                    continue;
                                                }

                                            }
                                            break;
                                        default:
                                            baseFont = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                                            overlayPdf.SetFontAndSize(baseFont, 8.5f); // Set the regular font size for other placeholders
                                            break;
                                    }

                                    // Define the offsets to adjust the position
                                    float xOffset = -40f; // Adjust horizontal position
                                    float yOffset = -8f; // Adjust vertical position

                                    // Calculate the adjusted text position
                                    float adjustedX1 = ((float)coordinate.X1 + (float)coordinate.X2) / 2 + xOffset;
                                    // PDF y runs up from the bottom, so the canvas y is flipped.
                                    // For example, X1 100, X2 200, Y1 100, Y2 120 and CanvasHeight
                                    // 800 give x = 150 - 40 = 110 and y = 800 - 110 - 8 = 682.
                                    float adjustedY1 = (float)coordinate.CanvasHeight - ((float)coordinate.Y1 + (float)coordinate.Y2) / 2 + yOffset;

                                    // Set the adjusted text position
                                    overlayPdf.SetTextMatrix(adjustedX1, adjustedY1);

                                    // If the placeholder name exists in the data, overlay the text
                                    if (extractedData.ContainsKey(coordinate.PlaceHolder.Name))
                                    {
                                        overlayPdf.ShowText(extractedData[coordinate.PlaceHolder.Name]!.Value<string>().Trim());
                                    }

                                    overlayPdf.EndText();
                                }
                            }

                            pdfStamper.Close();
                            pdfReader.Close();
                        }
                    }
                }

                // Return the overlayed PDF path
                return outputPdfPath;
            }
            catch (Exception ex)
            {
                // Handle exceptions when handling file operations
                Console.WriteLine("An exception occurred: " + ex.Message);
                // Removes partial output so a failed run leaves no temp file.
                if (File.Exists(outputPdfPath))
                {
                    File.Delete(outputPdfPath);
                }
                return "false";
            }
        }
    }
}

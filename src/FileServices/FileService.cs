/*
 * Builds finalized PDF bundles for cases and cuts manual cases out of report PDFs; most other
 * operations pass straight through to the file repository. Finalizing runs in two steps. A request
 * method marks the report not downloadable and queues a Hangfire job. The job then rebuilds the
 * ordered pieces (case pages, cover letters stamped from extracted JSON, marketing PDFs), merges
 * them with iTextSharp, uploads the results and marks the report downloadable again. For each case
 * the job merges one PDF for the case and one for each passenger in the case's ExtraData array.
 * Intermediate files live in the system temp folder, and WriteTextOnPdf, MergePDFs and
 * SaveFinalizedCaseToServer return the string "false" instead of a path when they fail.
 */
using DataLayer.Configurations;
using DataLayer.Dtos.CaseDtos;
using DataLayer.Dtos.FileDto;
using FinalizeBulkDtos = DataLayer.Dtos.FileDto.FinalizeBulkDtos;
using FinalizeCaseDtos = DataLayer.Dtos.FileDto.FinalizeCaseDtos;
using DataLayer.Repository.FileRepo;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using DataLayer.Utils.TokenClaims;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Hangfire;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace BusinessLayer.Services.FileServices
{
    public class FileService : IFileService
    {
        private readonly IFileRepo _fileRepo;
        private readonly IObjectStorageService _objectStorageService;
        private readonly IConfiguration _config;
        /// <summary>
        /// Request-scoped context used by the request methods and throughout the bulk job;
        /// ProcessFinalizeTaskJob and SaveCase open their own context from _dbOptions for their
        /// final writes.
        /// </summary>
        private readonly PrmsDbContext _context;
        /// <summary>
        /// Options used to build a fresh PrmsDbContext inside background jobs, separate from the
        /// injected _context.
        /// </summary>
        private readonly DbContextOptions<PrmsDbContext> _dbOptions;
        private readonly IJwtToken _jwtToken;
        private readonly ILogger<FileService> _logger;
        public FileService(IFileRepo fileRepo, IObjectStorageService objectStorageService, IConfiguration config, PrmsDbContext context, DbContextOptions<PrmsDbContext> dbContextOptions, ILogger<FileService> logger, IJwtToken jwtToken)
        {
            _fileRepo = fileRepo;
            _objectStorageService = objectStorageService;
            _config = config;
            _context = context;
            _dbOptions = dbContextOptions;
            _logger = logger;
            _jwtToken = jwtToken;
        }

        /// <summary>
        /// Like the other one-line methods in this class, passes its arguments unchanged to the
        /// file repository and returns the repository's ResponseType; paging, filtering and status
        /// codes are decided there.
        /// </summary>
        public async Task<ResponseType> GetAllFiles(Guid userId, int pageNo, int pageSize, string query = "", int filterBy = 0, string uploadedFrom = "", string uploadedTo = "")
        {
            return await _fileRepo.GetAllFiles(userId, pageNo, pageSize, query, filterBy, uploadedFrom, uploadedTo);
        }
        public async Task<ResponseType> UpdateQualification(Guid caseId, UpdateQualificationDto updateQualificationDto, Guid userId)
        {
            return await _fileRepo.UpdateQualification(caseId, updateQualificationDto, userId);
        }
        public async Task<ResponseType> ViewReportById(Guid reportId, int pageNo, int pageSize)
        {
            return await _fileRepo.ViewReportById(reportId,pageNo,pageSize);
        }
        public async Task<ResponseType> VerifyCase(Guid caseId, Guid userId)
        {
            return await _fileRepo.VerifyCase(caseId, userId);
        }
        public async Task<ResponseType> ConvertCase(Guid caseId)
        {
            return await _fileRepo.ConvertCase(caseId);
        }
        public async Task<ResponseType> QualifyCase(Guid caseId, QualificationStatuses status, Guid userId, string message)
        {
            return await _fileRepo.QualifyCase(caseId,status,userId,message);
        }
        public async Task<ResponseType> AddNewPassenger(AddNewPassengerDto addNewPassengerDto)
        {
            return await _fileRepo.AddNewPassenger(addNewPassengerDto);
        }
        public async Task<ResponseType> UpdatePassenger(Guid caseId, UpdatePassengerDto updatePassengerDto)
        {
            return await _fileRepo.UpdatePassenger(caseId, updatePassengerDto);
        }
        public async Task<ResponseType> RemovePassenger(Guid caseId, RemovePassengerDto removePassengerDto)
        {
            return await _fileRepo.RemovePassenger(caseId,removePassengerDto);
        }
        public async Task<ResponseType> UpdateCaseType(Guid caseId, UpdateCaseTypeDto updateCaseTypeDto)
        {
            return await _fileRepo.UpdateCaseType(caseId,updateCaseTypeDto);
        }
        public async Task<ResponseType> ViewCaseById(Guid caseId)
        {
            return await _fileRepo.ViewCaseById(caseId);
        }
        /// <summary>
        /// Starts bulk finalization for a report. The entry whose type is "report" carries the
        /// report Id and the qualification type used to pick cases; the other entries are cover
        /// templates and marketing libraries. Every entry's sequence sets its place in the merged
        /// output. The report is flagged not downloadable before the job is queued, and
        /// ProcessJobOnBulkFinalizing sets the flag back. A report with no matching cases returns
        /// 404 and queues nothing; any exception, including a list with no report entry, returns
        /// 409.
        /// </summary>
        public async Task<ResponseType> FinalizeBulkCases(List<FinalizeBulkDtos.FinalizeBulkDto2> flist)
        {
            try
            {
                _logger.LogInformation("FinalizeBulkCases() Called");
               
                Guid ReportId = flist.Where(x => x.type == "report").FirstOrDefault().Id;
                string qualificationType = flist.Where(x => x.type == "report").FirstOrDefault().qualificationType;

                // The cases are fetched here only to reject an empty selection; the job fetches
                // them again with the same arguments when it runs.
                List<Case> getCases = await _fileRepo.GetCasePathsAsync(ReportId, qualificationType);
                if (getCases.Count == 0)
                {
                    return new ResponseType() { StatusCode = 404, Title = "Cases not found." };
                }
                var reportSelect = await _context.Reports.Where(r => r.Id == ReportId).FirstOrDefaultAsync();
                reportSelect.IsDownloadable = false;
                _context.Reports.Update(reportSelect);
                await _context.SaveChangesAsync();
                _logger.LogInformation("1 - Report set to be processing");

                // Hangfire stores the call with its flist argument and later runs it on an
                // instance it creates, so nothing loaded in this request carries over to the job;
                // the 200 below means the job was queued, not that finalization finished.
                BackgroundJob.Enqueue(() => ProcessJobOnBulkFinalizing(flist));
                return new ResponseType() { StatusCode = 200, Title = "Cases finalized successfully." };
            }
            catch (Exception)
            {
                return new ResponseType() { StatusCode = 409, Title = "Error while finalizing the case." };
            }
        }
        /// <summary>
        /// Background half of bulk finalization. For each case it walks flist in sequence order and
        /// collects one list of PDF paths for the case and one per passenger. It then merges and
        /// uploads those lists, records passengers through AddPassenger and the case through the
        /// repository's FinalizeCase, and deletes leftover temp files. After all cases it sets the
        /// report's IsDownloadable back to true; an exception escaping any case stops the loop
        /// before that point.
        /// </summary>
        public async Task ProcessJobOnBulkFinalizing(List<FinalizeBulkDtos.FinalizeBulkDto2> flist)
        {
            _logger.LogInformation("ProcessJobOnBulkFinalizing() Called");
            _logger.LogInformation("2 - Processing Start");
            Guid ReportId = flist.Where(x => x.type == "report").FirstOrDefault().Id;
            string qualificationType = flist.Where(x => x.type == "report").FirstOrDefault().qualificationType;

            List<Case> getCases = await _fileRepo.GetCasePathsAsync(ReportId, qualificationType);
            _logger.LogInformation("3 - Cases found" + getCases.Count());
            _logger.LogInformation("4 - Processing Cases");
            foreach (Case c in getCases)
            {
                // ExtractedData is a JSON object of placeholder values for the case, and ExtraData
                // is a JSON array with one object per passenger; if either fails to parse, the
                // exception leaves the job.
                JObject extractedData = JObject.Parse(c.ExtractedData);
                JArray passengersData = JArray.Parse(c.ExtraData);

                // Coordinates of the report's police template; further down, their box sizes
                // override those of cover-template fields with the same placeholder name.
                var policeTemplateCoordinate = await _context.Coordinates.Include(x=>x.PlaceHolder).Where(x => x.PoliceTemplateId == c.Report.PoliceTemplateId).ToListAsync();
                List<string> Pdfpaths = new List<string>();
                // One empty path list per passenger, in the same order as passengersData, so list
                // j belongs to passenger j; for example 3 passengers give 3 lists, and the later
                // IndexOf lookups rely on this order.
                List<List<string>> PassengersPdfPathsList = passengersData.Select(x => new List<string>()).ToList();
                List<string> PassengersCoverLetters = new List<string>();

                string tempCoverTemplatePath = string.Empty;
                for (int i = 0; i < flist.Count(); i++)
                {
                    // Entries are picked by sequence value, not list position, so sequences must
                    // run from 0 to flist.Count - 1; a value that is absent leaves GetItem null
                    // and the type check throws. For example sequences 0, 1, 2 for a report, a
                    // cover template and a marketing PDF give that order in the bundle.
                    var GetItem = flist.Where(x => x.sequence == i).FirstOrDefault();

                    if (GetItem.type == "report")
                    {
                        // The case's own pages go in at the report entry's position, and the same
                        // path is added to every passenger list so each passenger bundle includes
                        // them too.
                        var casePath = await _objectStorageService.GetObject(c.FilePath, 30);
                        Pdfpaths.Add(casePath);
                        for (int j = 0; j < passengersData.Count(); j++)
                        {
                            PassengersPdfPathsList[j].Add(casePath);
                        }
                    }

                    if (GetItem.type == "covertemplate")
                    {
                        // WriteTextOnPdf downloads the GetObject result with HttpClient, so it has
                        // to be an HTTP-reachable address; .Result blocks on the repository call
                        // inside this async method. A non-200 coordinate lookup means the template
                        // is used without stamped text.
                        var coverTemplateUrl = await _objectStorageService.GetObject(_fileRepo.GetCovertemplateAsync(GetItem.Id).Result.FilePath, 30);
                        ResponseType responseType = await _fileRepo.GetCoordinatesForCoverTemplate(GetItem.Id);

                        if (responseType.StatusCode == 200)
                        {
                            List<Coordinate> coverTemplateCoordinates = (List<Coordinate>)responseType.Data;
                            foreach (var placeHolder in coverTemplateCoordinates)
                            {
                                // Cover-template fields take BoxHeight and BoxWidth from the
                                // police-template coordinate with the same placeholder name,
                                // compared without case, and the first match wins. For example a
                                // cover field "Name" 120 wide becomes 200 wide if the police
                                // template's "name" box is 200 wide; X, Y and page stay those of
                                // the cover template.
                                if (policeTemplateCoordinate.Any(x => x.PlaceHolder.Name.ToLower() == placeHolder.PlaceHolder.Name.ToLower()))
                                {
                                    Coordinate y = policeTemplateCoordinate.Where(x => x.PlaceHolder.Name.ToLower() == placeHolder.PlaceHolder.Name.ToLower()).FirstOrDefault();
                                    placeHolder.BoxHeight = y.BoxHeight;
                                    placeHolder.BoxWidth = y.BoxWidth;
                                }
                            }

                            // Each passenger gets a letter stamped from their own JSON object.
                            // Letters are appended to PassengersCoverLetters in passenger order,
                            // so with a single cover-template entry letter j belongs to passenger
                            // j; each further cover-template entry appends another full set after
                            // the first.
                            if (passengersData.Count > 0)
                            {

                                for (int j = 0; j < passengersData.Count; j++)
                                {

                                    JObject eachPassanger = (JObject)passengersData[j];

                                    var passengerCoverLetter = await WriteTextOnPdf(coverTemplateUrl, coverTemplateCoordinates, eachPassanger);
                                    PassengersPdfPathsList[j].Add(passengerCoverLetter);
                                    PassengersCoverLetters.Add(passengerCoverLetter);
                                }
                            }
                            // The case-level letter is stamped from the case's extracted data and
                            // goes into the case bundle; tempCoverTemplatePath keeps only the last
                            // one stamped, and it later becomes the case's cover template path.
                            tempCoverTemplatePath = await WriteTextOnPdf(coverTemplateUrl, coverTemplateCoordinates, extractedData);
                            Pdfpaths.Add(tempCoverTemplatePath);
                        }
                        else
                        {
                            // Without coordinates, the unstamped template goes into the case
                            // bundle only; passenger lists don't receive it in this job.
                            Pdfpaths.Add(coverTemplateUrl);
                        }
                    }

                    if (GetItem.type == "marketinglibrary")
                    {
                        var marketingLibraryPath = await _objectStorageService.GetObject(_fileRepo.GetMarketingLibraryAsync(GetItem.Id).Result.FilePath, 30);
                        // Unlike cover templates, marketing PDFs go unchanged into the case bundle
                        // and into every passenger bundle.
                        Pdfpaths.Add(marketingLibraryPath);

                        // Add Marketing Library to all passengers list
                        // For Store PDF In Database
                        PassengersPdfPathsList.ForEach(x => x.Add(marketingLibraryPath));
                    }
                }

                // Storage folders come from configuration: bundles and the case-level letter go
                // under FinalizedCases, and each passenger's own cover letter goes under
                // CoverTemplates.
                string finalizedPath = _config["FilePaths:FinalizedCases"];
                string finalizedcoverPath = _config["FilePaths:CoverTemplates"];

                // Save All passengers PDF
                foreach (var lists in PassengersPdfPathsList.Where(x => !x.Contains("false")))
                {
                    // IndexOf compares lists by reference, so it returns this list's original
                    // position even after the filter, and that position selects the passenger
                    // object and cover letter. A list holding the "false" marker as an element is
                    // skipped entirely, so that passenger gets no record.
                    int count = PassengersPdfPathsList.IndexOf(lists);
                    // The random number makes temp names differ between runs for the same case
                    // name. The merge must run before the cover letter upload below, because
                    // SaveFinalizedCaseToServer deletes the file it uploads.
                    var resultPdfPath = await MergePDFs(lists,"Passenger-" + GenerateRandomNumber() + c.CaseName);
                    var PassengerPath = await SaveFinalizedCaseToServer(resultPdfPath, finalizedPath, c.CaseName);
                    if (PassengerPath != "false")
                    {
                        // A passenger beyond the number of stamped letters gets no cover letter,
                        // and with no cover-template entry serverCover stays empty; if the letter
                        // upload fails, serverCover is "false" and is passed on as it is.
                        var coverLetterPath = count < PassengersCoverLetters.Count ? PassengersCoverLetters[count] : string.Empty;
                        string serverCover = string.Empty;
                        if (!string.IsNullOrEmpty(coverLetterPath))
                        {
                            serverCover = await SaveFinalizedCaseToServer(PassengersCoverLetters[count], finalizedcoverPath, c.CaseName);
                        }
                        JObject passenger = (JObject)passengersData[count];
                        // The ?. makes a passenger without a Name key get a null name instead of
                        // throwing.
                        await _fileRepo.AddPassenger(c, PassengerPath, passenger["Name"]?.Value<string>(), serverCover);
                    }
                }


                // Save Case PDF
                var filePath = await MergePDFs(Pdfpaths, "Case-" + GenerateRandomNumber() + c.CaseName);
                // The case bundle is merged after the passenger bundles; a failed merge leaves the
                // case unfinalized in this run and goes straight to cleanup.
                if (filePath != "false")
                {
                    var finalPath = await SaveFinalizedCaseToServer(filePath, finalizedPath, c.CaseName);
                    // The case-level letter is uploaded even if the bundle upload failed. With no
                    // cover template, tempCoverTemplatePath is empty, opening it throws inside
                    // SaveFinalizedCaseToServer, and the repository receives "false".
                    var serverCoverTemplatePath = await SaveFinalizedCaseToServer(tempCoverTemplatePath, finalizedPath, c.CaseName);
                    if (finalPath != "false")
                    {
                        // The finalized path is set on the loaded case before the repository call,
                        // which also receives flist and the uploaded letter path.
                        c.FinalizedDocumentPath = finalPath;
                        await _fileRepo.FinalizeCase(flist, c, serverCoverTemplatePath);
                    }
                }

                Pdfpaths.Clear();
                PassengersPdfPathsList.Clear();

                // The upload deletes its temp file itself, so this only removes the case letter
                // when that upload was not reached, such as after a failed merge.
                if (System.IO.File.Exists(tempCoverTemplatePath))
                {
                    System.IO.File.Delete(tempCoverTemplatePath);
                }
                tempCoverTemplatePath = string.Empty;
            }
            // Reached only after every case was processed without an escaping exception; it clears
            // the flag set by FinalizeBulkCases.
            var report = await _context.Reports.FirstOrDefaultAsync(r => r.Id == ReportId);
            report.IsDownloadable = true;
            _context.Reports.Update(report);
            await _context.SaveChangesAsync();
        }
        /// <summary>
        /// Single-case counterpart of FinalizeBulkCases. The entry of type "case" names the case,
        /// and the report holding it is flagged not downloadable. The processing job is then
        /// queued, and the repository's FinalizeCase is called with the same list before returning.
        /// The job later sets IsDownloadable to true on both the case and its report. Any
        /// exception, such as a list without a case entry, returns 500 with the exception message
        /// as title.
        /// </summary>
        public async Task<ResponseType> FinalizeCase(List<FinalizeCaseDtos.FinalizeCaseDto2> finalizeCaseDto)
        {
            try
            {
                var myCase = await _fileRepo.GetCaseAsync(finalizeCaseDto.Where(x => x.type == "case").FirstOrDefault().Id);
                var report = await _context.Reports.FirstOrDefaultAsync(r => r.Id == myCase.Report.Id);
                report.IsDownloadable = false;
                _context.Reports.Update(report);
                _context.Cases.Update(myCase);
                await _context.SaveChangesAsync();
                BackgroundJob.Enqueue(() => ProcessFinalizeTaskJob(finalizeCaseDto));

                await _fileRepo.FinalizeCase(finalizeCaseDto);

                return new ResponseType() { StatusCode = 200, Title = "Case finalized successfully." };
            }
            catch (Exception e)
            {
                return new ResponseType() { StatusCode = 500, Title = e.Message };
            }
        }
        /// <summary>
        /// Background half of single-case finalization; builds the same case and passenger bundles
        /// as the bulk job, but for one case. Passenger lists start empty: the first entry that
        /// touches them adds one list per passenger, and later entries append to each. The final
        /// write goes through a new PrmsDbContext built from _dbOptions and sets the finalized
        /// path, cover path and download flags on the case and its report.
        /// </summary>
        public async Task ProcessFinalizeTaskJob(List<FinalizeCaseDtos.FinalizeCaseDto2> finalizeCaseDto)
        {
            List<string> Pdfpaths = new List<string>();
            List<List<string>>? PassengersPdfPathsList = new List<List<string>>();
            List<string> PassengersCoverLetters = new List<string>();
            var myCase = await _fileRepo.GetCaseAsync(finalizeCaseDto.Where(x => x.type == "case").FirstOrDefault().Id);
            var policeTemplateCoordinate = await _context.Coordinates.Include(x => x.PlaceHolder).Where(x => x.PoliceTemplateId == myCase.Report.PoliceTemplateId).ToListAsync();
            JObject extractedData = JObject.Parse(myCase.ExtractedData);
            JArray passengersData = JArray.Parse(myCase.ExtraData);
            string tempCoverTemplatePath = string.Empty;
            for (int i = 0; i < finalizeCaseDto.Count(); i++)
            {
                // As in the bulk job, sequences must cover 0 to Count - 1, or GetItem is null and
                // the type check throws.
                var GetItem = finalizeCaseDto.Where(x => x.sequence == i).FirstOrDefault();

                if (GetItem.type == "case")
                {
                    var casePath = await _objectStorageService.GetObject(myCase.FilePath, 30);
                    Pdfpaths.Add(casePath);
                    // If an earlier entry already created passenger lists, the case pages are
                    // appended to each; otherwise one list per passenger is started with them, and
                    // with no passengers none is created.
                    if (PassengersPdfPathsList.Any())
                    {
                        PassengersPdfPathsList.ForEach(x => x.Add(casePath));
                    }
                    else
                    {
                        for (int j = 0; j < passengersData.Count(); j++)
                        {
                            PassengersPdfPathsList.Add(new List<string>() { casePath });
                        }
                    }
                }

                if (GetItem.type == "covertemplate")
                {
                    var coverTemplateUrl = await _objectStorageService.GetObject(_fileRepo.GetCovertemplateAsync(GetItem.Id).Result.FilePath, 30);
                    ResponseType responseType = await _fileRepo.GetCoordinatesForCoverTemplate(GetItem.Id);

                    if (responseType.StatusCode == 200)
                    {
                        List<Coordinate> coverTemplateCoordinates = (List<Coordinate>)responseType.Data;
                        foreach (var placeHolder in coverTemplateCoordinates)
                        {
                            if (policeTemplateCoordinate.Any(x => x.PlaceHolder.Name.ToLower() == placeHolder.PlaceHolder.Name.ToLower()))
                            {
                                Coordinate y = policeTemplateCoordinate.Where(x => x.PlaceHolder.Name.ToLower() == placeHolder.PlaceHolder.Name.ToLower()).FirstOrDefault();
                                placeHolder.BoxHeight = y.BoxHeight;
                                placeHolder.BoxWidth = y.BoxWidth;
                            }
                        }

                        if (passengersData.Count > 0)
                        {
                            List<string> coverLettersList = new List<string>();
                            for (int j = 0; j < passengersData.Count; j++)
                            {

                                JObject eachPassanger = (JObject)passengersData[j];

                                var passengerCoverLetter = await WriteTextOnPdf(coverTemplateUrl, coverTemplateCoordinates, eachPassanger);
                                coverLettersList.Add(passengerCoverLetter);
                            }
                            // Letter j goes to list j when lists exist; otherwise each letter
                            // starts its own list, giving one list per passenger in passenger
                            // order. PassengersCoverLetters gets the same letters in the same
                            // order, so it can be indexed by list position.
                            if (coverLettersList.Any())
                            {
                                if (PassengersPdfPathsList.Any())
                                {
                                    int cnt = 0;
                                    foreach (var item in coverLettersList)
                                    {
                                        PassengersPdfPathsList[cnt].Add(item);
                                        PassengersCoverLetters.Add(item);
                                        cnt++;
                                    }
                                }
                                else
                                {
                                    foreach (var item in coverLettersList)
                                    {
                                        PassengersPdfPathsList.Add(new List<string>() { item });
                                        PassengersCoverLetters.Add(item);
                                    }
                                }
                            }

                        }
                        // The case-level letter is stamped from the case's extracted data; only
                        // the last one stamped is kept for the case's CoverTempaltePath.
                        tempCoverTemplatePath = await WriteTextOnPdf(coverTemplateUrl, coverTemplateCoordinates, extractedData);
                        Pdfpaths.Add(tempCoverTemplatePath);
                    }
                    else
                    {
                        // Unlike the bulk job, this also adds the unstamped template to every
                        // existing passenger list; if no list exists yet, passengers don't get it.
                        Pdfpaths.Add(coverTemplateUrl);
                        // Add template to all passengers list
                        // For Store PDF In Database
                        PassengersPdfPathsList.ForEach(x => x.Add(coverTemplateUrl));
                    }
                }

                if (GetItem.type == "marketinglibrary")
                {
                    var marketingLibraryPath = await _objectStorageService.GetObject(_fileRepo.GetMarketingLibraryAsync(GetItem.Id).Result.FilePath, 30);
                    Pdfpaths.Add(marketingLibraryPath);

                    // Same lazy creation as for the case entry: the path is appended to existing
                    // lists, or one list per passenger is started with it.
                    if (PassengersPdfPathsList.Any())
                    {
                        PassengersPdfPathsList.ForEach(x => x.Add(marketingLibraryPath));
                    }
                    else
                    {
                        for (int j = 0; j < passengersData.Count(); j++)
                        {
                            PassengersPdfPathsList.Add(new List<string>() { marketingLibraryPath });
                        }
                    }
                }
            }

            string finalizedPath = _config["FilePaths:FinalizedCases"];
            string finalizedcoverPath = _config["FilePaths:CoverTemplates"];

            // Save All passengers PDF
            foreach (var lists in PassengersPdfPathsList.Where(x => !x.Contains("false")))
            {
                // Reference-based IndexOf gives this list's position, which lines up with
                // passengersData and PassengersCoverLetters because all three were filled in
                // passenger order.
                int count = PassengersPdfPathsList.IndexOf(lists);
                var resultPdfPath = await MergePDFs(lists, "Passenger-" + GenerateRandomNumber() + myCase.CaseName);
                var PassengerPath = await SaveFinalizedCaseToServer(resultPdfPath, finalizedPath, myCase.CaseName);
                if (PassengerPath == "false")
                {
                    continue;
                }
                var coverLetterPath = count < PassengersCoverLetters.Count ? PassengersCoverLetters[count] : string.Empty;
                string serverCover = string.Empty;
                if (!string.IsNullOrEmpty(coverLetterPath))
                {
                    serverCover = await SaveFinalizedCaseToServer(coverLetterPath, finalizedcoverPath, myCase.CaseName);
                }
                JObject passenger = (JObject)passengersData[count];
                string passengerName = string.Empty;
                try
                {
                    // If the passenger has no Name key, this lookup throws; the catch records the
                    // passenger with an empty name instead of stopping the job.
                    passengerName = passenger["Name"].Value<string>();
                }
                catch (Exception)
                {
                    passengerName = string.Empty;
                }
                await _fileRepo.AddPassenger(myCase, PassengerPath, passengerName, serverCover);
            }

            // If the case merge fails, nothing is written to the database, and the report keeps
            // the not-downloadable flag set by FinalizeCase.
            var filePath = await MergePDFs(Pdfpaths, "Case-" + GenerateRandomNumber() + myCase.CaseName);
            if (filePath != "false")
            {
                var finalPath = await SaveFinalizedCaseToServer(filePath, finalizedPath, myCase.CaseName);
                // Uploading the case letter deletes its temp file. With no cover template the
                // empty path fails, the result is "false", and it is stored as null below.
                var serverCoverTemplatePath = await SaveFinalizedCaseToServer(tempCoverTemplatePath, finalizedPath, myCase.CaseName);
                if (finalPath != "false")
                {
                    // The case is reloaded by Id with its Report in a new context, so these writes
                    // don't depend on entities loaded earlier in the job.
                    using (var dbContext = new PrmsDbContext(_dbOptions))
                    {
                        var caseDetail = await dbContext.Cases.Include(c => c.Report).Where(c => c.Id == myCase.Id).FirstOrDefaultAsync();
                        caseDetail.FinalizedDocumentPath = finalPath;
                        caseDetail.CoverTempaltePath = serverCoverTemplatePath == "false" ? null : serverCoverTemplatePath;
                        caseDetail.IsDownloadable = true;
                        dbContext.Cases.Update(caseDetail);
                        var report = await dbContext.Reports.Where(r => r.Id == caseDetail.Report.Id).FirstOrDefaultAsync();
                        report.IsDownloadable = true;
                        dbContext.Reports.Update(report);
                        await dbContext.SaveChangesAsync();
                    }


                }
            }
        }
        /// <summary>
        /// Returns a value from 9999 up to 999,999,999, because Random.Next's upper bound is
        /// exclusive; it only varies temp names, for example "Case-48213977" followed by the case
        /// name.
        /// </summary>
        private int GenerateRandomNumber()
        {
            Random rnd = new Random();
            return rnd.Next(9999, 1000000000);
        }
        /// <summary>
        /// Downloads the template over HTTP, stamps each coordinate's value from extractedData onto
        /// its page with iTextSharp, and writes the result to a randomly named temp PDF whose path
        /// is returned. The caller owns that file; SaveFinalizedCaseToServer or the cleanup steps
        /// delete it. On any failure the partial file is removed and the string "false" is
        /// returned.
        /// </summary>
        public async Task<string> WriteTextOnPdf(string coverTemplateUrl, List<Coordinate> coordinates, JObject extractedData)
        {
            var outputPdfPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
            try
            {
                using (var httpClient = new HttpClient())
                {
                    var templateBytes = await httpClient.GetByteArrayAsync(coverTemplateUrl);
                    using (var templateStream = new MemoryStream(templateBytes))
                    using (var outputStream = new FileStream(outputPdfPath, FileMode.Create, FileAccess.Write))
                    {
                        var pdfTemplate = new PdfReader(templateStream);
                        var pdfStamper = new PdfStamper(pdfTemplate, outputStream);

                        List<string> namecheck = new List<string>();
                        foreach (var field in coordinates)
                        {
                            // Coordinates whose page number falls outside 1 to the template's page
                            // count are skipped without any message.
                            if (field.PageNo >= 1 && field.PageNo <= pdfTemplate.NumberOfPages)
                            {
                                var contentByte = pdfStamper.GetOverContent(field.PageNo);

                                //Utility Adjustable Var
                                float yOffset = -100;

                                float x = (float)field.X1;

                                //Calculate the y-coordinate in reverse for itextsharp
                                float y = pdfTemplate.GetPageSize(field.PageNo).Height - (float)field.Y1 + yOffset;

                                //Calculate the minor adjustment for itextsharp.
                                float n = 106;

                                // PDF space has its origin at the bottom left, so Y1 is flipped
                                // against the page height, and the -100 offset plus the +106
                                // adjustment give a net shift of +6. For example on a 792-point
                                // page with Y1 = 100, y = 792 - 100 - 100 + 106 = 698.
                                y += n;

                                float boxWidth = (float)field.BoxWidth;
                                float boxHeight = (float)field.BoxHeight;

                                var columnText = new ColumnText(contentByte);
                                // The column's corners are (x, y) and (x + boxWidth + 300,
                                // boxHeight), so it is the box width plus 300 points wide;
                                // ColumnText.Go lays the text out within that rectangle.
                                columnText.SetSimpleColumn(x, y, x + boxWidth + 300, boxHeight);

                                Font font = new Font();

                                // The switch compares the lower-cased placeholder name. The first
                                // occurrence of each address-type name is drawn in 14.5-point
                                // Times-Bold, while repeats of that name and all other
                                // placeholders use 8.5-point Times-Roman. For example, with two
                                // "Name" fields the name prints bold once, then in small type with
                                // a trailing comma at the second spot.
                                switch (field.PlaceHolder.Name.ToLower())
                                {
                                    case "name":
                                    case "city":
                                    case "address":
                                    case "zipcode":
                                    case "state":
                                    case "zip code":
                                    case "city, state, zipcode":
                                    case "city,state,zipcode":
                                        // namecheck holds the lower-cased names already drawn in
                                        // this call, so the bold style applies once per name per
                                        // document.
                                        if (!namecheck.Contains(field.PlaceHolder.Name.ToLower()))
                                        {
                                            namecheck.Add(field.PlaceHolder.Name.ToLower());
                                            font = new Font(BaseFont.CreateFont("Times-Bold", "Cp1252", false), 14.5f);
                                        }
                                        else
                                        {
                                            font = new Font(BaseFont.CreateFont("Times-Roman", "Cp1252", false), 8.5f);
                                            if (field.PlaceHolder.Name.ToLower() == "name")
                                            {
                                                try
                                                {
                                                    // A repeated name field is written here with a comma
                                                    // appended, and continue skips the shared write
                                                    // below so the name is not added twice to this
                                                    // column. Values are read using the placeholder name
                                                    // exactly as given, and JObject keys are
                                                    // case-sensitive, so "Name" and "name" are different
                                                    // keys.
                                                    string name = extractedData[field.PlaceHolder.Name].Value<string>().Trim();
                                                    name = name + ",";
                                                    columnText.AddText(new Phrase(name, font));
                                                }
                                                catch (System.Exception)
                                                {
                                                    columnText.AddText(new Phrase("", font));
                                                }
                                                columnText.Go();
                                                continue;
                                            }
                                        }
                                        break;

                                    default:
                                        font = new Font(BaseFont.CreateFont("Times-Roman", "Cp1252", false), 8.5f);
                                        break;

                                }
                                try
                                {
                                    // An absent key makes this lookup throw inside the try, and
                                    // the field is drawn as empty text instead of failing the
                                    // whole letter.
                                    columnText.AddText(new Phrase(extractedData[field.PlaceHolder.Name].Value<string>().Trim(), font));
                                }
                                catch (System.Exception)
                                {
                                    columnText.AddText(new Phrase("", font));
                                }
                                columnText.Go();
                            }
                        }


                        // The stamper must be closed before the output stream's using block ends,
                        // because closing it writes the stamped PDF into the file.
                        pdfStamper.Close();
                        pdfTemplate.Close();
                    }
                }

                return outputPdfPath;
            }
            catch (Exception ex)
            {
                Console.WriteLine("An exception occurred: " + ex.Message);
                if (System.IO.File.Exists(outputPdfPath))
                {
                    System.IO.File.Delete(outputPdfPath);
                }
                return "false";
            }
        }
        /// <summary>
        /// Uploads a local temp file to object storage under finalizedPath and returns that storage
        /// path, or "false" if opening or uploading fails. The finally block deletes the temp file
        /// every time, so callers must finish reading it first. caseName only fills the form file's
        /// field name, and the stored name comes from the temp file, for example finalizedPath +
        /// "/" + "Case-48213977Report.pdf".
        /// </summary>
        public async Task<string> SaveFinalizedCaseToServer(string tempFilePath,string finalizedPath,string caseName)
        {
            try
            {
                using (FileStream fileStream = new FileStream(tempFilePath, FileMode.Open, FileAccess.ReadWrite))
                {
                    var formFile = new FormFile(fileStream, 0, fileStream.Length, caseName, Path.GetFileName(tempFilePath))
                    {
                        Headers = new HeaderDictionary(),
                        ContentType = "application/pdf"
                    };
                    string fileName = formFile.FileName??"";
                    var pathToSave = finalizedPath + $"/" + fileName;
                    await _objectStorageService.CreateObject(pathToSave, formFile);
                    
                    return pathToSave;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return "false";
            }
            finally
            {
                // Delete the temporary file
                if (System.IO.File.Exists(tempFilePath))
                {
                    System.IO.File.Delete(tempFilePath);
                }
            }
        }
        /// <summary>
        /// Copies every page of each input, in list order, into a temp file named after caseName
        /// and returns its path, or "false" on failure. Inputs whose path text contains "false" are
        /// skipped, which drops the failure marker returned by the other helpers. The inputs are
        /// only read, not deleted, and an existing temp file with the same name is overwritten by
        /// FileMode.Create.
        /// </summary>
        public async Task<string> MergePDFs(List<string> inputPdfPaths, string caseName)
        {
            try
            {
                string tempDirectoryPath = Path.GetTempPath();
                string outputPdfPath = Path.Combine(tempDirectoryPath, caseName ?? "");
                Console.WriteLine(tempDirectoryPath);
                Console.WriteLine(outputPdfPath);
                using (FileStream outputStream = new FileStream(outputPdfPath, FileMode.Create))
                {
                    iTextSharp.text.Document document = new Document();
                    PdfCopy pdfCopy = new PdfCopy(document, outputStream);
                    document.Open();

                    foreach (string inputPdfPath in inputPdfPaths.Where(x => !x.Contains("false")))
                    {

                        // PdfReader opens each path directly, so each entry must be something it
                        // can read, such as a local file or a URL; the merged file is complete
                        // only once document.Close runs.
                        PdfReader pdfReader = new PdfReader(inputPdfPath);
                        for (int pageNumber = 1; pageNumber <= pdfReader.NumberOfPages; pageNumber++)
                        {
                            iTextSharp.text.pdf.PdfImportedPage pdfImportedPage = pdfCopy.GetImportedPage(pdfReader, pageNumber);
                            pdfCopy.AddPage(pdfImportedPage);
                        }

                        pdfReader.Close();
                    }

                    document.Close();
                }

                // Return the merged PDF path
                return outputPdfPath;
            }
            catch (Exception ex)
            {
                Console.WriteLine("exception in Merged Pdf " + ex.Message);
                return "false";
            }
        }
        public async Task<ResponseType> UpdateCaseDetails(Guid caseId, JObject caseData)
        {
            return await _fileRepo.UpdateCaseDetails(caseId, caseData);
        }
        /// <summary>
        /// Creates a manual case for a page range of an existing report. The case row is saved
        /// first so it has an Id. SaveCase is then queued to cut the pages out of the report PDF
        /// and upload them under the case's name. The response carries the new case right away,
        /// before its file exists. A report that doesn't exist returns 404; other exceptions return
        /// 500 with the message as title.
        /// </summary>
        public async Task<ResponseType> AddManualCase(AddMannualCaseDto dto)
        {
            try
            {
                Guid userId = _jwtToken.ExtractUserId();
                var validate = await _context.Users.Include(u=>u.Role).ThenInclude(r=>r.Permissions).ThenInclude(p=>p.AppService).Where(u=>u.Id==userId).FirstOrDefaultAsync();
                var report = await _context.Reports.Include(r => r.Cases).Where(r => r.Id == dto.reportId).FirstOrDefaultAsync();
                if (report == null)
                {
                    return new ResponseType() { StatusCode = 404, Title = "Report not found." };
                }
                Case newCase = new Case();
                // Pages is stored as "start-end"; for example start 3 and end 7 give "3-7".
                newCase.Pages = $"{dto.StartPage}-{dto.EndPage}";
                newCase.ExtractedData = dto.caseData.ToString();
                newCase.ReportId = dto.reportId;
                newCase.CaseExtractionMethod = CaseExtractionMethod.Manual;

                // ClientName and CaseNo are filled from the case JSON by key, compared without
                // case, so "Name" and "NAME" both match but "CaseNo" does not match "case no"; if
                // a key is absent, that field stays unset.
                foreach (var property in dto.caseData.Properties())
                {
                    if ((property.Name.ToLower() == "name"))
                    {
                        newCase.ClientName = property.Value.ToString();
                    }
                    if ((property.Name.ToLower() == "case no"))
                    {
                        newCase.CaseNo = property.Value.ToString();
                    }
                }
                // Save New Manual Case
                string outputCasePath = _config["FilePaths:Cases"];
                // The new case number is one more than the number of cases already loaded for the
                // report; for example 5 existing cases make this Case-6.
                int caseCount = report.Cases.Count();
                var coordinates = await _context.Coordinates
                                .Where(c => c.PoliceTemplateId == report.PoliceTemplateId)
                                .ToListAsync();


                // The name keeps the report's base name and extension around a timestamp and the
                // counter; for example report "Report.pdf" with 5 cases gives
                // "Report_<yyyyMMddHHmmss>_Case-6.pdf".
                string caseName = $"{Path.GetFileNameWithoutExtension(report.Name)}_{DateTime.Now:yyyyMMddHHmmss}_Case-{caseCount + 1}{Path.GetExtension(report.Name)}";
                
                newCase.CaseName = caseName;
                newCase.FilePath = outputCasePath + $"/" + caseName;
                _context.Cases.Add(newCase);
                // Both report totals rise by one along with the new case, and all three changes
                // are saved in one SaveChangesAsync call.
                report.TotalCases = report.TotalCases + 1;
                report.ExtractedManually = report.ExtractedManually + 1;
                _context.Reports.Update(report);
                await _context.SaveChangesAsync();

                var fileToSave = await _objectStorageService.GetObject(report.FilePath, 30);
                // Hangfire stores the argument values, so the job sees the resolved report
                // address, the page range and the saved case Id as they are at this point.
                var jobId = BackgroundJob.Enqueue(() => SaveCase(fileToSave, dto.StartPage, dto.EndPage, report.Name, caseName, coordinates, caseCount + 1, newCase.Id));
                Console.WriteLine("JOB ID ********************** " + jobId);
                return new ResponseType() { StatusCode = 200, Title = "Case added successfully.", Data = newCase };
            }
            catch (Exception e)
            {
                return new ResponseType() { StatusCode = 500, Title = e.Message };
            }
        }
        /// <summary>
        /// Background job for a manual case. It copies pages startPage to endPage of the report PDF
        /// into a temp file named caseName and uploads it under the configured Cases folder with
        /// that name. It then clears the case's IsProcessing flag through a fresh context. Any
        /// failure, including a page range outside the report, is logged with the case Id and
        /// leaves IsProcessing unchanged. The temp file is removed in finally, and delete errors
        /// are ignored.
        /// </summary>
        public async Task SaveCase(string filePath, int startPage, int endPage, string reportName, string caseName, List<Coordinate> coordinates, int caseCounter, Guid caseId)
        {
            string outputCasePath = _config["FilePaths:Cases"];
            string tempDirectoryPath = Path.GetTempPath();
            string tempFilePath = Path.Combine(tempDirectoryPath, caseName);

            try
            {
                // Code to extract the pages from PDF and save as a New PDF in Server TEMP folder
                using (MemoryStream pdfPagesStream = ExtractPdfPages(filePath, startPage, endPage))
                {
                    byte[] pdfPagesBytes = pdfPagesStream.ToArray();

                    System.IO.File.WriteAllBytes(tempFilePath, pdfPagesBytes);
                }

                // Saves the created Case in the Server
                using (FileStream fileStream = new FileStream(tempFilePath, FileMode.Open, FileAccess.ReadWrite))
                {
                    var formFile = new FormFile(fileStream, 0, fileStream.Length, caseName, Path.GetFileName(tempFilePath))
                    {
                        Headers = new HeaderDictionary(),
                        ContentType = "application/pdf"
                    };
                    await _objectStorageService.CreateObject(outputCasePath, formFile, caseName, false);
                }
                Console.WriteLine("File added on the server....");
                using (var dbContext = new PrmsDbContext(_dbOptions))
                {
                    var myCase = await dbContext.Cases.Where(c => c.Id == caseId).FirstOrDefaultAsync();
                    myCase.IsProcessing = false;
                    dbContext.Cases.Update(myCase);
                    await dbContext.SaveChangesAsync();
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Saving the manual case failed: " + caseId);
                return;
            }
            finally
            {
                try
                {
                    if (System.IO.File.Exists(tempFilePath))
                    {
                        System.IO.File.Delete(tempFilePath);
                    }
                }
                catch (Exception) { }

            }
        }
        /// <summary>
        /// Copies the inclusive page range into a new in-memory PDF; for example pages 3 to 5 give
        /// three pages. A page number outside the document makes GetImportedPage throw, and the
        /// exception is passed to the caller. Disposing the PDF objects may close the returned
        /// stream, so the caller reads it with ToArray, which works on a closed MemoryStream.
        /// </summary>
        private MemoryStream ExtractPdfPages(string filePath, int startPage, int endPage)
        {
            MemoryStream outputStream = new MemoryStream();

            try
            {
                using (PdfReader reader = new PdfReader(filePath))
                {
                    using (Document document = new Document())
                    {
                        using (PdfCopy pdfCopy = new PdfCopy(document, outputStream))
                        {
                            document.Open();

                            for (int i = startPage; i <= endPage; i++)
                            {
                                PdfImportedPage page = pdfCopy.GetImportedPage(reader, i);
                                pdfCopy.AddPage(page);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return outputStream;
        }
        public async Task<ResponseType> ViewReportForNewCaseById(Guid reportId)
        {
            return await _fileRepo.ViewReportForNewCaseById(reportId);
        }
    }
}

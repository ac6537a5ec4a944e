/*
 * Stores police templates as files in object storage, records them with their PDF page count, and
 * removes them again after a password check. An upload builds a timestamped name and writes the
 * file to storage. Only when storage answers 200 does it read the page count from the uploaded
 * file with iTextSharp, and then the repository saves the record. Deletion verifies the password
 * and deletes through the repository. It then removes the template file and any logo from local
 * disk and from object storage, using the paths the repository returns. IsPdfFile and IsImageFile
 * decide by file name extension only.
 */
using BusinessLayer.Services.AuthServices;
using BusinessLayer.Services.PoliceTempalteServices;
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Repository.PoliceTemplateRepo;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace BusinessLayer.Services.PoliceTemplateServices
{
    public class PoliceTemplateService : IPoliceTemplateService
    {
        private readonly IPoliceTemplateRepository _policeTemplateRepository;
        private readonly IObjectStorageService _objectStorageService;
        public PoliceTemplateService(IPoliceTemplateRepository policeTemplateRepository,IObjectStorageService objectStorageService)
        {
            _objectStorageService = objectStorageService;
            _policeTemplateRepository = policeTemplateRepository;
        }

        /// <summary>
        /// Get the total page from the PDF file to display in the overview.
        /// </summary>
        /// <param name="pdfFile"></param>
        /// <returns></returns>
        public int GetTotalPagesFromPdf(IFormFile pdfFile)
        {
            // The whole upload is buffered in memory and rewound to position 0, because CopyTo
            // leaves the stream at its end and PdfReader must start reading from the beginning.
            var memoryStream = new MemoryStream();
            pdfFile.CopyTo(memoryStream);
            memoryStream.Seek(0, SeekOrigin.Begin);
            var reader = new iTextSharp.text.pdf.PdfReader(memoryStream);
            int totalPages = reader.NumberOfPages;
            memoryStream.Dispose();
            reader.Close();

            return totalPages;
        }


        public async Task<ResponseType> UploadPoliceTemplate(CreatePoliceTemplateDto createPoliceTemplateDto, string logoPath, string PoliceTemplatePath, Guid userId)
        {
            // The name keeps the original stem and extension around a fourteen-digit local
            // timestamp, so "form.pdf" becomes "form_" plus the digits plus ".pdf". This makes it
            // unique only per second.
            var templateName = $"{Path.GetFileNameWithoutExtension(createPoliceTemplateDto.PoliceTemplate.FileName)}_{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(createPoliceTemplateDto.PoliceTemplate.FileName)}";
            // The folder and name are joined with a forward slash, so "templates" gives
            // "templates/form_…pdf", and the DTO carries this path to the repository.
            createPoliceTemplateDto.FilePath = PoliceTemplatePath+"/"+templateName;
            var result = await _objectStorageService.CreateObject(PoliceTemplatePath, createPoliceTemplateDto.PoliceTemplate, templateName);

            if (result.StatusCode == 200)
            {
                // The page count is filled in only after a 200 from storage, and before the
                // repository call, so the saved DTO includes TotalPages.
                createPoliceTemplateDto.TotalPages = GetTotalPagesFromPdf(createPoliceTemplateDto.PoliceTemplate);
                return await _policeTemplateRepository.UploadPoliceTemplate(createPoliceTemplateDto, userId, templateName);
            }
                
            // A non-200 from storage returns a generic 500, and nothing reaches the repository.
            return new ResponseType
            {
                StatusCode = 500,
                Title = "Server error! Something went wrong."
            };
        }

        private void VerifyOrCreateDirectory(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        public async Task<ResponseType> DeleteCoordinatesForPlaceHolder(Guid coordinateid)
        {
            return await _policeTemplateRepository.DeleteCoordinatesForPlaceHolder(coordinateid);
        }
        public async Task<ResponseType> GetTemplateById(Guid templateId, Guid userId)
        {
            return await _policeTemplateRepository.GetTemplateById(templateId, userId);
        }

        public async Task<ResponseType> GetAllTemplates(Guid userId, int pageNo, int pageSize, string query, int filterBy, string fromCreate, string toCreate, string fromUpdate, string toUpdate)
        {
            return await _policeTemplateRepository.GetAllTemplates(userId, pageNo, pageSize, query, filterBy, fromCreate, toCreate, fromUpdate, toUpdate);
        }

        /// <summary>
        /// To delete the template from the database, also remove the file from the server.
        /// Verify if the user password is correct or not
        /// </summary>
        /// <param name="templateId"></param>
        /// <param name="password"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<ResponseType> DeleteTemplateById(Guid templateId, string password,Guid userId)
        {
            var userResult = await _policeTemplateRepository.GetUserAsync(userId);
            // Password verification comes first; a mismatch returns 403 before any record or file
            // is touched.
            if (!PasswordConfigurations.Verify(password, userResult.Password))
            {
                return new ResponseType
                {
                    StatusCode = 403,
                    Title = "Provided password is invalid"
                };
            }
            // The repository also receives the password and user id; on 200, its Data must be a
            // DeletePoliceTemplateDto or the cast below throws.
            var result = await _policeTemplateRepository.DeleteTemplateById(templateId, password, userId);
            if (result.StatusCode == 200)
            {
                var data = (DeletePoliceTemplateDto)result.Data;
                // Remove the file from the server
                if (!string.IsNullOrEmpty(data.FilePath))
                {
                    // The template file and the logo are each removed only when the repository
                    // returned a non-empty path for them, first from local disk and then from
                    // object storage.
                    RemoveFileFromServer(data.FilePath);
                    await _objectStorageService.RemoveObject(data.FilePath);
                }

                //Remove the logo.
                if (!string.IsNullOrEmpty(data.LogoPath))
                {
                    RemoveFileFromServer(data.LogoPath);
                    await _objectStorageService.RemoveObject(data.LogoPath);
                }

                // Data is cleared so the caller receives only the status and title of the
                // deletion, not the deleted paths.
                result.Data = null;
            }
            return result;
        }

        // Check if request object is PDF or not
        public bool IsPdfFile(IFormFile file)
        {
            if (file == null) return false;

            // Only the name is checked: "Form.PDF" passes, a name without an extension fails, and
            // a null file returns false.
            return string.Equals(Path.GetExtension(file.FileName), ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        // Check if request object is image or not, jpg, png and jpeg.
        public bool IsImageFile(IFormFile file)
        {
            if (file == null) return false;

            // Accepted extensions are .png, .jpg and .jpeg in any case: "photo.JPG" passes, while
            // "photo.gif" or a name without an extension does not.
            var extension = Path.GetExtension(file.FileName);
            return string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase);
        }

        private void RemoveFileFromServer(string path)
        {
            try
            {
                // A path with no existing file is a no-op; exceptions from the delete propagate to
                // the caller.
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

        public async Task<ResponseType> UpdatePoliceTemplate(DataLayer.Dtos.PoliceTemplateDto.UpdatePoliceTemplateDto.UpdatePoliceTemplateDto updatePoliceTemplateDto, Guid userId)
        {
            // The update DTO and the user id pass through unchanged; any ownership rule is left to
            // the repository.
            return await _policeTemplateRepository.UpdatePoliceTemplate(updatePoliceTemplateDto, userId);
        }
    }
}

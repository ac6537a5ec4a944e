/*
 * Manages PDF cover templates per user. An upload goes to object storage first and is recorded in
 * the repository only after storage succeeds, while reads, updates and coordinate deletions go
 * straight to the repository. Deleting a template requires the user's password, checked with the
 * shared PasswordConfigurations.Verify; on success, any local file and the stored object at the
 * template's path are both removed. A few helpers work with local directories, files and file
 * extensions.
 */
using BusinessLayer.Services.CoverTemplateService;
using DataLayer.Dtos.CoverTemplateDto;
using DataLayer.Repository.CoverTemplateRepo;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using Microsoft.AspNetCore.Http;

namespace BusinessLayer.Services.CoverTemplateService
{
    public class CoverTemplateService : ICoverTemplateService
    {
        private readonly ICoverTemplateRepository _coverTemplateRepository;
        private readonly IObjectStorageService _objectStorageService;

        public CoverTemplateService(ICoverTemplateRepository coverTemplateRepository, IObjectStorageService objectStorageService)
        {
            _coverTemplateRepository = coverTemplateRepository;
            _objectStorageService = objectStorageService;
        }

        public async Task<ResponseType> UploadCoverTemplate(CreateCoverTemplateDto createCoverTemplateDto, string coverTempaltePath, Guid userId)
        {
            // The stored name keeps the original name and extension and inserts a local-time
            // stamp: "offer.pdf" becomes "offer_" plus 14 digits in yyyyMMddHHmmss form plus
            // ".pdf".
            string templateName = $"{Path.GetFileNameWithoutExtension(createCoverTemplateDto.CoverTemplate.FileName)}_{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(createCoverTemplateDto.CoverTemplate.FileName)}";
            // FilePath becomes the object key (folder, "/", name) and travels to the repository
            // with the DTO.
            createCoverTemplateDto.FilePath = coverTempaltePath+"/" + templateName;

            var sucess = await _objectStorageService.CreateObject(coverTempaltePath,createCoverTemplateDto.CoverTemplate,templateName,false);

            // The database row is written only when storage reports 200; any other status returns
            // a generic 500 and nothing is recorded.
            if(sucess.StatusCode == 200)
            {
                return await _coverTemplateRepository.UploadCoverTemplate(createCoverTemplateDto, userId, templateName);
            }

            return new ResponseType
            {
                StatusCode = 500,
                Title = "Server error! Something went wrong."
            };
        }

        //for view the uploaded cover templates fro selected user 
        public async Task<ResponseType> GetAllCoverTemplates(Guid userId, int pageNo, int pageSize, string query, int filterBy, string fromCreate, string toCreate, string fromUpdate, string toUpdate)
        {
           return await _coverTemplateRepository.GetAllCoverTemplates(userId, pageNo, pageSize, query, filterBy, fromCreate, toCreate, fromUpdate, toUpdate);
        }

        private void VerifyOrCreateDirectory(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        //Deletes the co-ordinates when user is deleting a place holder 
        public async Task<ResponseType> DeleteCoordinatesForPlaceHolder(Guid coordinateid)
        {
            return await _coverTemplateRepository.DeleteCoordinatesForPlaceHolder(coordinateid);
        }



        /// <summary>
        /// Writes the upload to local disk, named the same way as in UploadCoverTemplate but with
        /// the full local path put in FilePath. Any exception returns false, and a null
        /// CoverTemplate returns true without writing a file.
        /// </summary>
        private bool SaveCoverTemplate(CreateCoverTemplateDto createCoverTemplateDto, string coverTempaltePath)
        {
            try
            {
                VerifyOrCreateDirectory(coverTempaltePath);
                if (createCoverTemplateDto.CoverTemplate != null)
                {
                    var fileName = $"{Path.GetFileNameWithoutExtension(createCoverTemplateDto.CoverTemplate.FileName)}_{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(createCoverTemplateDto.CoverTemplate.FileName)}";
                    var filePath = Path.Combine(coverTempaltePath, fileName);
                    using (var stream = new FileStream(filePath, FileMode.Create))
                    {
                        createCoverTemplateDto.CoverTemplate.CopyTo(stream);
                        createCoverTemplateDto.FilePath = filePath;
                    }

                }
                return true;
            }
            catch (Exception)
            {

                return false;
            }
        }

        //checks if the uploaded file is a pdf file or not
        public bool IsPdfFile(IFormFile file)
        {
            if (file == null)
            {
                return false;
            }

            // Only the extension is examined, ignoring case: "a.PDF" passes, "a.pdf.txt" fails,
            // and the file's bytes are never read.
            return string.Equals(Path.GetExtension(file.FileName), ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<ResponseType> DeleteCoverTemplateById(Guid coverTemplateId, string password, Guid userId)
        {
            var user = await _coverTemplateRepository.GetUserAsync(userId);
            // Verify accepts both hashed and encrypted stored passwords. The template is deleted
            // only when the password matches; otherwise the result is 403 and nothing changes.
            if (AuthServices.PasswordConfigurations.Verify(password, user.Password))
            {

                var response = await _coverTemplateRepository.DeleteCoverTemplateById(coverTemplateId);

                if (response.StatusCode == 200)
                {
                    // On success the repository's Data is expected to be a DeleteCoverTemplateDto
                    // carrying the deleted template's path.
                    var cover = (DeleteCoverTemplateDto)response.Data;

                    //need to remove it from the server
                    if (cover.FilePath != null)
                    {
                        // The same path is tried both as a local file and as an object key. The
                        // repository response is returned whatever these removals find, but an
                        // exception from either call propagates.
                        RemoveFileFromServer(cover.FilePath);
                        await _objectStorageService.RemoveObject(cover.FilePath);
                    }
                }

                return response;
            }
            else
            {
                return new ResponseType
                {
                    StatusCode = 403,
                    Title = "Provided password is invalid"
                };
            }

        }

        public async Task<ResponseType> GetCoverTemplateById(Guid coverTemplateId, Guid userId)
        {
            return await _coverTemplateRepository.GetCoverTemplateById(coverTemplateId, userId);
        }

        public async Task<ResponseType> UpdateCoverTemplate(DataLayer.Dtos.CoverTemplateDto.UpdateCoverTemplateDtos.UpdateCoverTemplateDto updateCoverTemplateDto, Guid userId)
        {
            return await _coverTemplateRepository.UpdateCoverTemplate(updateCoverTemplateDto, userId);
        }

        /// <summary>
        /// Deletes the local file only if it exists; errors such as missing permissions are
        /// rethrown unchanged to the caller.
        /// </summary>
        private void RemoveFileFromServer(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    //if file exists in the path then remove it
                    File.Delete(path);
                }

            }
            catch (Exception)
            {

                throw;
            }
        }

        public async Task<ResponseType> GetCoverTemplateByIdWithCaseDetails(CoverLetterViewDto coverLetterViewDto)
        {
            return await _coverTemplateRepository.GetCoverTemplateByIdWithCaseDetails(coverLetterViewDto);
        }
    }
}

/*
 * Stores marketing library templates in object storage, keeps their records through the
 * repository, and deletes them after a password check. An upload builds a timestamped file name
 * and writes the file to object storage under the given folder. Only when storage answers 200 does
 * it hand the DTO, now carrying its FilePath, to the repository. Deletion verifies the password
 * against the user record, deletes through the repository, then uses the FilePath that comes back
 * to remove both the local file and the stored object. Listing and lookup calls pass straight
 * through to the repository.
 */
using DataLayer.Repository.MarketingLbraryRepo;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DataLayer.Dtos.MarketingLibraryDto;
using BusinessLayer.Services.AuthServices;

namespace BusinessLayer.Services.MarketingLibraryServices
{
    public class MarketingLbraryService : IMarketingLbraryService
    {
        private readonly IMarketingLbraryRepository _marketingLbraryRepository;
        private readonly IObjectStorageService _objectStorageService;
        public MarketingLbraryService(IMarketingLbraryRepository marketingLbraryRepository,IObjectStorageService objectStorageService)
        {
            _marketingLbraryRepository = marketingLbraryRepository;
            _objectStorageService = objectStorageService;
        }
        public async Task<ResponseType> UploadMarketingLibraryTemplate(CreateMarketingLibraryDto createMarketingLibraryDto, string marketingTempaltePath, Guid userId)
        {
            // The timestamp is local time to the second, so "flyer.pdf" becomes "flyer_" followed
            // by fourteen digits and ".pdf". The same file name uploaded twice within one second
            // yields the same templateName.
            var templateName = $"{Path.GetFileNameWithoutExtension(createMarketingLibraryDto.MarketingLibraryTemplate.FileName)}_{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(createMarketingLibraryDto.MarketingLibraryTemplate.FileName)}";
            // The path is joined with a forward slash, so folder "library" gives
            // "library/flyer_…pdf", and it is set before the storage call.
            createMarketingLibraryDto.FilePath = marketingTempaltePath + "/" + templateName;
            var result = await _objectStorageService.CreateObject(marketingTempaltePath, createMarketingLibraryDto.MarketingLibraryTemplate, templateName);

            // Any storage status other than 200 skips the repository, so no record is written and
            // the caller gets a generic 500 rather than the storage response.
            if (result.StatusCode == 200)
                return await _marketingLbraryRepository.UploadMarketingLibraryTemplate(createMarketingLibraryDto, userId, templateName);
            return new ResponseType
            {
                StatusCode = 500,
                Title = "Server error! Something went wrong."
            };
        }

        private bool SaveMarketingTemplate(CreateMarketingLibraryDto createMarketingLibraryDto, string marketingTempaltePath)
        {
            try
            {
                VerifyOrCreateDirectory(marketingTempaltePath);
                if (createMarketingLibraryDto.MarketingLibraryTemplate != null)
                {
                    var fileName = $"{Path.GetFileNameWithoutExtension(createMarketingLibraryDto.MarketingLibraryTemplate.FileName)}_{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(createMarketingLibraryDto.MarketingLibraryTemplate.FileName)}";
                    var filePath = Path.Combine(marketingTempaltePath, fileName);

                    using (var fileStream = new FileStream(filePath, FileMode.Create))
                    {
                        createMarketingLibraryDto.MarketingLibraryTemplate.CopyTo(fileStream);
                    }

                    // Set the file path in the DTO
                    createMarketingLibraryDto.FilePath = filePath;
                    
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Delete the marketing library templare from the server and also remove the file from the marketing library templates folder.
        /// </summary>
        /// <param name="marketingLibraryId"></param>
        /// <param name="password"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<ResponseType> DeleteMarketingLibraryById(Guid marketingLibraryId,string password,Guid userId)
        {
            var userResult = await _marketingLbraryRepository.GetUserAsync(userId);
            // The password is checked before anything is deleted; a mismatch returns 403 and
            // leaves the record and the files untouched.
            if (!PasswordConfigurations.Verify(password, userResult.Password))
            {
                return new ResponseType
                {
                    StatusCode = 403,
                    Title = "Provided password is invalid"
                };
            }
            var result = await _marketingLbraryRepository.DeleteMarketingLibraryById(marketingLibraryId);
            if (result.StatusCode == 200)
            {
                // On a 200 result the cast requires Data to be a DeleteMarketingLibraryDto; any
                // other type throws InvalidCastException.
                var marketingLibraryTemplate = (DeleteMarketingLibraryDto)result.Data;
                // Remove the file from the server
                if (!string.IsNullOrEmpty(marketingLibraryTemplate.FilePath))
                {
                    // The same path serves as the local file path and as the object storage key; a
                    // local file that does not exist is skipped.
                    RemoveFileFromServer(marketingLibraryTemplate.FilePath);
                    await _objectStorageService.RemoveObject(marketingLibraryTemplate.FilePath);
                }
            }

            // The repository result is returned as is, including the DTO in Data.
            return result;
        }

        private void VerifyOrCreateDirectory(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// A path with no existing file is a no-op; exceptions from the delete propagate to the
        /// caller.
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

        /// <summary>
        /// Paged and filtered listing; all arguments pass through unchanged, so the page numbers
        /// and date strings are interpreted by the repository.
        /// </summary>
        public async Task<ResponseType> GetAllMarketingLibrary(Guid userId, int pageNo, int pageSize, string query, int filterBy, string fromCreate,string toCreate)
        {
            return await _marketingLbraryRepository.GetAllMarketingLibrary(userId, pageNo, pageSize, query, filterBy, fromCreate, toCreate);
        }

        public async Task<ResponseType> GetMarketingLibraryById(Guid marketingLibraryId)
        {
            return await _marketingLbraryRepository.GetMarketingLibraryById(marketingLibraryId);
        }

        /// <summary>
        /// Decides by the file name's extension only, case-insensitively: "Flyer.PDF" passes,
        /// "flyer.pdf.txt" fails, and a null file returns false.
        /// </summary>
        public bool IsPdfFile(IFormFile file)
        {
            if (file == null) return false;

            return string.Equals(Path.GetExtension(file.FileName), ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<ResponseType> GetAllMarketingLibrary(Guid userId)
        {
            return await _marketingLbraryRepository.GetAllMarketingLibrary(userId);
        }
    }
}

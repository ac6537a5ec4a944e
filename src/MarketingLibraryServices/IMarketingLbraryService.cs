/*
 * Declares marketing library operations: template upload, a delete that takes a password, paged or
 * unpaged listing, lookup by id and a PDF check on an uploaded IFormFile.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using DataLayer.Dtos.MarketingLibraryDto;
using DataLayer.Utils;

namespace BusinessLayer.Services.MarketingLibraryServices
{
    public interface IMarketingLbraryService
    {
        Task<ResponseType> UploadMarketingLibraryTemplate(CreateMarketingLibraryDto createMarketingLibraryDto, string marketingTempaltePath, Guid userId);
        Task<ResponseType> DeleteMarketingLibraryById(Guid marketingLibraryId, string password, Guid userId);
        Task<ResponseType> GetAllMarketingLibrary(Guid userId, int pageNo, int pageSize, string query, int filterBy, string fromCreate, string toCreate);
        Task<ResponseType> GetMarketingLibraryById(Guid marketingLibraryId);
        public bool IsPdfFile(IFormFile file);
        /// <summary>
        /// Overloads the paged listing with a form that takes only userId and no paging or filter
        /// values.
        /// </summary>
        Task<ResponseType> GetAllMarketingLibrary(Guid userId);
    }
}

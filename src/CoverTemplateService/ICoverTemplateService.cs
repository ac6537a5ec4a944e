/*
 * Sets out cover template work: upload, password-confirmed deletion, filtered listing, lookups,
 * update, a PDF file check, and removal of placeholder coordinates.
 */
using Microsoft.AspNetCore.Http;
using DataLayer.Dtos.CoverTemplateDto;
using DataLayer.Dtos.CoverTemplateDto.UpdateCoverTemplateDtos;
using DataLayer.Utils;

namespace BusinessLayer.Services.CoverTemplateService
{
    public interface ICoverTemplateService
    {
        public Task<ResponseType> UploadCoverTemplate(CreateCoverTemplateDto createCoverTemplateDto, string coverTempaltePath, Guid userId);
        public Task<ResponseType> DeleteCoverTemplateById(Guid coverTemplateId, string password, Guid userId);
        /// <summary>
        /// The date ranges for creation and update arrive as strings, and filterBy is a plain
        /// integer. How they are parsed or mapped is left to the implementation.
        /// </summary>
        public Task<ResponseType> GetAllCoverTemplates(Guid userId, int pageNo, int pageSize, string query, int filterBy, string fromCreate, string toCreate, string fromUpdate, string toUpdate);
        public Task<ResponseType> GetCoverTemplateById(Guid coverTemplateId, Guid userId);
        /// <summary>
        /// A synchronous check on an uploaded file, separate from the async calls that touch
        /// storage.
        /// </summary>
        public bool IsPdfFile(IFormFile file);
        public Task<ResponseType> UpdateCoverTemplate(UpdateCoverTemplateDto updateCoverTemplateDto, Guid userId);
        public Task<ResponseType> GetCoverTemplateByIdWithCaseDetails(CoverLetterViewDto coverLetterViewDto);
        public Task<ResponseType> DeleteCoordinatesForPlaceHolder(Guid coordinateid);
    }
}

/*
 * Declares police template operations: upload with separate logo and template paths, lookup,
 * filtered listing, update, deletion, coordinate removal and two synchronous file-type checks on
 * IFormFile uploads. The listing takes creation and update date ranges as strings.
 */
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Dtos.PoliceTemplateDto.UpdatePoliceTemplateDto;
using DataLayer.Utils;
using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;

namespace BusinessLayer.Services.PoliceTempalteServices
{
    public interface IPoliceTemplateService
    {
        Task<ResponseType> UploadPoliceTemplate(CreatePoliceTemplateDto createPoliceTemplateDto, string logoPath, string PoliceTemplatePath, Guid userId);
        Task<ResponseType> GetTemplateById(Guid templateId, Guid userId);
        Task<ResponseType> GetAllTemplates(Guid userId, int pageNo, int pageSize, string query, int filterBy, string fromCreate, string toCreate, string fromUpdate, string toUpdate);
        Task<ResponseType> DeleteTemplateById(Guid templateId, string password, Guid userId);
        Task<ResponseType> UpdatePoliceTemplate(UpdatePoliceTemplateDto updatePoliceTemplateDto, Guid userId);
        /// <summary>
        /// These two checks return bool directly rather than a Task of ResponseType, so they run
        /// without awaiting.
        /// </summary>
        public bool IsPdfFile(IFormFile file);
        public bool IsImageFile(IFormFile file);
        Task<ResponseType> DeleteCoordinatesForPlaceHolder(Guid coordinateid);
    }
}

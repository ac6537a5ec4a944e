/*
 * Declares asynchronous create, delete, update, paged listing and single lookup for placeholders,
 * each returning a Task of ResponseType.
 */
using DataLayer.Dtos.PlaceHolderDto;
using DataLayer.Utils;
using System;
using System.Threading.Tasks;

namespace BusinessLayer.Services.PlaceHolderServices
{
    public interface IPlaceHolderService
    {

        Task<ResponseType> CreatePlaceHolder(CreatePlaceHolderDto createPlaceHolderDto, Guid userId);
        Task<ResponseType> DeletePlaceHolderById(Guid placeholderId, string password, Guid userId);
        /// <summary>
        /// Unlike create and delete, update takes no userId argument, only the DTO.
        /// </summary>
        Task<ResponseType> UpdatePlaceHolderById(UpdatePlaceHolderDto updatePlaceHolderDto);
        Task<ResponseType> GetAllPlaceHolders(Guid userId, int pageNo, int pageSize, string placeholderName);
        Task<ResponseType> GetPlaceHolder(Guid userId, Guid placeholderId);


    }
}

/*
 * Handles placeholders by stamping the caller's user id on new ones and passing reads and updates
 * to the repository. Deletion is gated twice: the user's password must verify, and the repository
 * must find the placeholder for that same user before it is deleted by id.
 */
using DataLayer.Dtos.PlaceHolderDto;
using DataLayer.Repository.PlaceHolderRepo;
using DataLayer.Utils;
using System;
using System.Threading.Tasks;
using BusinessLayer.Services.AuthServices;

namespace BusinessLayer.Services.PlaceHolderServices
{
    public class PlaceHolderService : IPlaceHolderService
    {
        private readonly IPlaceHolderRepository _placeholderRepository;

        public PlaceHolderService(IPlaceHolderRepository placeHolderRepository)
        {
            _placeholderRepository = placeHolderRepository;
        }
        public async Task<ResponseType> CreatePlaceHolder(CreatePlaceHolderDto createPlaceHolderDto, Guid userId)
        {
            // The argument overwrites whatever user id the DTO carried, so a new placeholder is
            // always recorded for the caller.
            createPlaceHolderDto.UserId = userId;
            return await _placeholderRepository.CreatePlaceHolder(createPlaceHolderDto);
        }

        public async Task<ResponseType> DeletePlaceHolderById(Guid placeholderId, string password, Guid userId)
        {
            var userResult = await _placeholderRepository.GetUserAsync(userId);
            // A wrong password returns 403 before the placeholder is even looked up.
            if (!PasswordConfigurations.Verify(password, userResult.Password))
            {
                return new ResponseType
                {
                    StatusCode = 403,
                    Title = "Provided password is invalid"
                };
            }
            // Looking up with both ids lets the delete go ahead only when the repository returns
            // 200 for this user's placeholder; any other result is returned unchanged.
            var placeHolder = await _placeholderRepository.GetPlaceHolder(userId, placeholderId);
            if (placeHolder.StatusCode != 200)
            {
                return placeHolder;
            }

            return await _placeholderRepository.DeletePlaceHolderById(placeholderId);
        }

        /// <summary>
        /// No user id is applied here; the DTO goes to the repository exactly as given.
        /// </summary>
        public async Task<ResponseType> UpdatePlaceHolderById(UpdatePlaceHolderDto updatePlaceHolderDto)
        {
            return await _placeholderRepository.UpdatePlaceHolderById(updatePlaceHolderDto);
        }

        public async Task<ResponseType> GetAllPlaceHolders(Guid userId, int pageNo, int pageSize, string placeholderName)
        {
            return await _placeholderRepository.GetAllPlaceHolders(userId, pageNo, pageSize, placeholderName);
        }

        public async Task<ResponseType> GetPlaceHolder(Guid userId, Guid placeholderId)
        {
            return await _placeholderRepository.GetPlaceHolder(userId, placeholderId);
        }
    }
}

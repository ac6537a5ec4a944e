/*
 * Administers subscriber accounts through the subscriber repository: paged filtered listing,
 * adding, changing status, package or profile, and deletion. Deletion is the only method with
 * logic of its own. It loads the acting admin's record and returns 403 unless the given password
 * matches that stored hash. Every other call is forwarded unchanged.
 */
using DataLayer.Repository.AdminRepo.AdminSubscriberRepo;
using DataLayer.Utils;
using EzPrms.Configurations;
using DataLayer.Dtos.AdminDtos.SubscriberDto;
using BusinessLayer.Services.AuthServices;

namespace BusinessLayer.Services.AdminServices.AdminSubscriberServices
{
    public class AdminSubscriberService : IAdminSubscriberService
    {
        private readonly IAdminSubscriberRepository _adminSubscriberRepository;
        public AdminSubscriberService(IAdminSubscriberRepository adminSubscriberRepository)
        {
            _adminSubscriberRepository = adminSubscriberRepository;
        }

        /// <summary>
        /// status is nullable, so subscribers can be listed without a status filter. The other
        /// filters and paging are applied by the repository.
        /// </summary>
        public async Task<ResponseType> GetAllSubscribers(Guid userId, int pageNo, int pageSize, string firstName, string lastName, string phone, string email, UserStatuses? status)
        {
            return await _adminSubscriberRepository.GetAllSubscribers(userId, pageNo, pageSize, firstName, lastName, phone, email, status);
        }
        /// <summary>
        /// The password is checked against the caller (userId), not the subscriber. Only after a
        /// match does the subscriber id reach the repository.
        /// </summary>
        public async Task<ResponseType> DeleteSubscriber(Guid subscriberId, string password, Guid userId)
        {
            var user = await _adminSubscriberRepository.GetUserAsync(userId);
            if (!PasswordConfigurations.Verify(password, user.Password))
            {
                return new ResponseType
                {
                    StatusCode = 403,
                    Title = "Provided password is invalid"
                };
            }

            return await _adminSubscriberRepository.DeleteSubscriber(subscriberId);
        }
        public async Task<ResponseType> AddSubscriber(AddSubscriberDto addSubscriberDto)
        {
            return await _adminSubscriberRepository.AddSubscriber(addSubscriberDto);
        }

        public async Task<ResponseType> UpdateSubscriberStatus(UserStatuses userStatus, Guid userId)
        {
            return await _adminSubscriberRepository.UpdateSubscriberStatus(userStatus, userId);
        }

        /// <summary>
        /// The package type and a day count go unchanged to the repository, which applies them to
        /// the account.
        /// </summary>
        public async Task<ResponseType> UpdateSubscriberPackage(string type, int days, Guid userId)
        {
            return await _adminSubscriberRepository.UpdateSubscriberPackage(type, days, userId);
        }

        public async Task<ResponseType> UpdateSubscriberProfile(UpdateSubscriberDto updateSubscriberDto, Guid userId)
        {
            return await _adminSubscriberRepository.UpdateSubscriberProfile(updateSubscriberDto, userId);
        }
    }
}

/*
 * Reads and writes the stored Stripe settings by forwarding to the Stripe settings repository. The
 * single create-or-update call leaves the choice between insert and update to the repository.
 */
using DataLayer.Dtos.AdminDtos.AdminStripeDto;
using DataLayer.Repository.AdminRepo.AdminStripeRepo;
using DataLayer.Utils;

namespace BusinessLayer.Services.AdminServices.AdminStripeServices
{
    public class AdminStripeService : IAdminStripeService
    {
        private readonly IAdminStripeRepository _adminStripeRepository;
        public AdminStripeService(IAdminStripeRepository adminStripeRepository)
        {
            _adminStripeRepository = adminStripeRepository;
        }

        public async Task<ResponseType> CreateOrUpdateSettings(StripeSettingsDto stripeSettingsDto)
        {
            return await _adminStripeRepository.CreateOrUpdateSettings(stripeSettingsDto);
        }

        public async Task<ResponseType> GetSettings()
        {
            return await _adminStripeRepository.GetSettings();
        }
    }
}

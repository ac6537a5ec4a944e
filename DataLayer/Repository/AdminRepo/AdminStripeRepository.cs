/*
 * Keeps the Stripe publishable and secret keys in the first StripeSettings row.
 * CreateOrUpdateSettings edits that row or creates it when there is none, and GetSettings reads it
 * back.
 */
using DataLayer.Dtos.AdminDtos.AdminStripeDto;
using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.AdminRepo.AdminStripeRepo
{
    // The one row of Stripe keys that billing charges with.
    public class AdminStripeRepository : RepositoryBase, IAdminStripeRepository
    {
        public AdminStripeRepository(PrmsDbContext context) : base(context)
        {
        }

        public async Task<ResponseType> CreateOrUpdateSettings(StripeSettingsDto stripeSettingsDto)
        {
            var settings = await _context.StripeSettings.FirstOrDefaultAsync();
            // With no row yet, a new one with a fresh id is added and filled in below. The first
            // save creates the row and later saves overwrite it.
            if (settings is null)
            {
                settings = new StripeSetting { Id = Guid.NewGuid() };
                _context.StripeSettings.Add(settings);
            }

            // Both keys are replaced on every call with whatever the dto carries, including null
            // or empty values.
            settings.PublishableKey = stripeSettingsDto.PublishableKey;
            settings.SecretKey = stripeSettingsDto.SecretKey;
            await _context.SaveChangesAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Stripe settings saved successfully.",
                Data = new { settings.Id, settings.PublishableKey, settings.SecretKey }
            };
        }

        public async Task<ResponseType> GetSettings()
        {
            var settings = await _context.StripeSettings.FirstOrDefaultAsync();
            // Until CreateOrUpdateSettings has run once there is no row, and this comes back as
            // 404 rather than as empty keys.
            if (settings is null)
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Title = "Stripe settings not found."
                };
            }

            return new ResponseType
            {
                StatusCode = 200,
                Title = "Stripe settings found.",
                Data = new { settings.Id, settings.PublishableKey, settings.SecretKey }
            };
        }
    }
}

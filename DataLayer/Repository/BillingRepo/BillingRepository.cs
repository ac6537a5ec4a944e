/*
 * Lists the packages, charges a chosen package through Stripe, and reads back the signed-in user's
 * payments. ChoosePlan checks three things in order and returns a 404 for the first one missing:
 * the Stripe settings, the package and the user. It then creates and confirms a PaymentIntent in
 * one request. Only a "succeeded" intent leads to a new Payment row and to the user's PackageId
 * and PackageExpiry being changed, and both are written by one SaveChangesAsync. BillingHistory
 * and ActiveBilling take the user id from _jwtToken.ExtractUserId, not from a parameter, while
 * ViewAllPackages and ChoosePlan are given it.
 */
using DataLayer.Dtos.BillingDtos;
using DataLayer.Utils;
using DataLayer.Utils.TokenClaims;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Stripe;

namespace DataLayer.Repository.BillingRepo
{
    // A firm's packages and payments. A plan is charged through Stripe with the admin's saved
    // secret key; the setting Stripe:ApiBase, when set, points the client at another API base.
    public class BillingRepository : RepositoryBase, IBillingRepository
    {
        /// <summary>
        /// Read only for the Stripe:ApiBase key in ChoosePlan.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly IJwtToken _jwtToken;

        public BillingRepository(PrmsDbContext context, IConfiguration config, IJwtToken jwtToken) : base(context)
        {
            _config = config;
            _jwtToken = jwtToken;
        }

        /// <summary>
        /// Every package is returned, not only those of the user. Only the package whose id equals
        /// the user's PackageId gets IsCurrent true and a non-null ExpiryDate. A missing user gives
        /// a 404 before the packages are queried.
        /// </summary>
        public async Task<ResponseType> ViewAllPackages(Guid userId)
        {
            var user = await GetUserAsync(userId);
            if (user is null)
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Title = "User not found."
                };
            }

            // Sorted by Days ascending, so shorter plans come first in the response.
            var packages = await _context.Packages.OrderBy(p => p.Days).ToListAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Packages found.",
                Data = packages.Select(p => new
                {
                    p.Id,
                    p.Name,
                    p.Price,
                    p.Days,
                    p.Description,
                    IsCurrent = p.Id == user.PackageId,
                    ExpiryDate = p.Id == user.PackageId ? user.PackageExpiry : null
                }).ToList()
            };
        }

        public async Task<ResponseType> ChoosePlan(SubscribePlanDto subscribePlanDto, Guid userId, CancellationToken token)
        {
            // Takes the first StripeSettings row the query returns, with no ordering. Its
            // SecretKey builds the client below.
            var settings = await _context.StripeSettings.FirstOrDefaultAsync(token);
            if (settings is null)
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Title = "Stripe settings not found."
                };
            }
            var package = await _context.Packages.FirstOrDefaultAsync(p => p.Id == subscribePlanDto.PackageId, token);
            if (package is null)
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Title = "Package not found."
                };
            }
            var user = await GetUserAsync(userId);
            if (user is null)
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Title = "User not found."
                };
            }

            // A missing or empty Stripe:ApiBase leaves the client on the library's default API
            // base.
            var apiBase = _config["Stripe:ApiBase"];
            var client = string.IsNullOrEmpty(apiBase)
                ? new StripeClient(settings.SecretKey)
                : new StripeClient(settings.SecretKey, apiBase: apiBase);
            // Price is converted to the smallest currency unit: a price of 49.99 gives Amount
            // 4999. Math.Round's default rounds a midpoint to the even neighbour, so 12.345 gives
            // 1234. Confirm = true makes the create call also attempt the charge, so the returned
            // Status reflects the charge attempt.
            var options = new PaymentIntentCreateOptions
            {
                Amount = (long)Math.Round(package.Price * 100),
                Currency = "usd",
                PaymentMethod = subscribePlanDto.PaymentMethodId,
                Confirm = true,
                // Confirmed here without a return URL, so no redirect-based payment methods.
                AutomaticPaymentMethods = new PaymentIntentAutomaticPaymentMethodsOptions { Enabled = true, AllowRedirects = "never" }
            };

            PaymentIntent intent;
            try
            {
                // A decline or any other Stripe API error surfaces here as a StripeException. It
                // becomes a 402 titled with Stripe's error message, or with the exception message
                // when StripeError is null.
                intent = await new PaymentIntentService(client).CreateAsync(options, cancellationToken: token);
            }
            catch (StripeException ex)
            {
                return new ResponseType
                {
                    StatusCode = 402,
                    Title = $"Payment failed: {ex.StripeError?.Message ?? ex.Message}"
                };
            }

            // A status such as "requires_action" or "processing" returns a 402 and records
            // nothing: no Payment row is added and the user keeps the old package.
            if (intent.Status != "succeeded")
            {
                return new ResponseType
                {
                    StatusCode = 402,
                    Title = $"Payment not completed: {intent.Status}."
                };
            }

            // One timestamp serves both CreatedAt and the expiry. Buying a 30-day package at 10:00
            // UTC sets expiry to 10:00 UTC thirty days later. A new purchase replaces the user's
            // expiry; remaining days of an earlier package are not added.
            var now = DateTime.UtcNow;
            var payment = new Payment
            {
                Id = Guid.NewGuid(),
                UserId = user.Id,
                PackageId = package.Id,
                Amount = package.Price,
                PaymentIntentId = intent.Id,
                Status = intent.Status,
                CreatedAt = now,
                ExpiryDate = now.AddDays(package.Days)
            };
            _context.Payments.Add(payment);
            user.PackageId = package.Id;
            user.PackageExpiry = payment.ExpiryDate;
            // The Payment insert and the user's package change are saved in this single call.
            await _context.SaveChangesAsync(token);

            return new ResponseType
            {
                StatusCode = 200,
                Title = "Payment succeeded.",
                Data = new { PaymentId = payment.Id, payment.PaymentIntentId, PackageName = package.Name, payment.Amount, payment.ExpiryDate }
            };
        }

        /// <summary>
        /// Newest payments first. PackageName comes through the Package navigation inside the
        /// projection, so no Include is needed. Paging and the response wrapping are left to
        /// PagedAsync.
        /// </summary>
        public async Task<ResponseType> BillingHistory(int pageNo, int pageSize)
        {
            var userId = _jwtToken.ExtractUserId();
            var payments = _context.Payments
                .Where(p => p.UserId == userId)
                .OrderByDescending(p => p.CreatedAt)
                .Select(p => new
                {
                    p.Id,
                    p.PackageId,
                    PackageName = p.Package.Name,
                    p.Amount,
                    p.Status,
                    p.PaymentIntentId,
                    p.CreatedAt,
                    p.ExpiryDate
                });
            return await PagedAsync(payments, pageNo, pageSize, "Billing history found.");
        }

        /// <summary>
        /// Active means ExpiryDate after the current UTC time. Several unexpired payments can all
        /// be returned, newest first, and the list is not paged. Status is not filtered here;
        /// ChoosePlan only ever stores payments whose status is "succeeded".
        /// </summary>
        public async Task<ResponseType> ActiveBilling()
        {
            var userId = _jwtToken.ExtractUserId();
            var now = DateTime.UtcNow;
            var active = await _context.Payments
                .Where(p => p.UserId == userId && p.ExpiryDate > now)
                .OrderByDescending(p => p.CreatedAt)
                .Select(p => new
                {
                    p.Id,
                    p.PackageId,
                    PackageName = p.Package.Name,
                    p.Amount,
                    p.CreatedAt,
                    p.ExpiryDate
                })
                .ToListAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Active billing found.",
                Data = active
            };
        }
    }
}

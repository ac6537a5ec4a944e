/*
 * Billing entities: plans with price and length in days, payments that link a user to a plan
 * through a Stripe payment intent with an expiry date, and stored Stripe keys.
 */
namespace EzPrms.Models
{
    public class Package
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public int Days { get; set; }
        public string Description { get; set; }
    }

    public class Payment
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public User User { get; set; }
        public Guid PackageId { get; set; }
        public Package Package { get; set; }
        public decimal Amount { get; set; }
        public string PaymentIntentId { get; set; }
        /// <summary>
        /// A free-form string, not an enum, so any value can be stored.
        /// </summary>
        public string Status { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Has no default, so it is DateTime.MinValue unless set.
        /// </summary>
        public DateTime ExpiryDate { get; set; }
    }

    public class StripeSetting
    {
        public Guid Id { get; set; }
        public string PublishableKey { get; set; }
        public string SecretKey { get; set; }
    }
}

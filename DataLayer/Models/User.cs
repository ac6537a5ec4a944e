using EzPrms.Configurations;

namespace EzPrms.Models
{
    public class User
    {
        public Guid Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string Phone { get; set; }
        public string FirmName { get; set; }
        public string Country { get; set; }
        public UserStatuses Status { get; set; }
        public StaffStatus? StaffStatus { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsEmailAuth { get; set; }
        public bool IsPhoneAuth { get; set; }
        // Set for staff and subscribers made by someone else, until they set up their profile.
        public bool IsNewProfile { get; set; }
        // The firm owner (or admin) that created this staff account; null for firms themselves.
        public Guid? OwnerId { get; set; }
        public Guid? RoleId { get; set; }
        public Role Role { get; set; }
        public Guid? PackageId { get; set; }
        public Package Package { get; set; }
        public DateTime? PackageExpiry { get; set; }
        public int? OtpCode { get; set; }
        public DateTime? OtpExpiry { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}

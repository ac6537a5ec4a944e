/*
 * Input shapes for roles and their permissions, staff, admin-made subscribers, membership
 * packages, Stripe keys and plan purchase. A role is created together with its permissions, one
 * per AppService area, and each permission has four flags. Renaming a role goes through
 * UpdateRoleDto, which has no permissions field; flags change separately, one permission row at a
 * time, through UpdatePermissionsDto.
 */
using EzPrms.Configurations;

namespace DataLayer.Dtos.PermissionsDto
{
    public class CreatePermissionDto
    {
        /// <summary>
        /// Refers to one of the AppService areas seeded in PrmsDbContext, whose ids are fixed.
        /// </summary>
        public Guid AppServiceId { get; set; }
        public bool View { get; set; }
        public bool Add { get; set; }
        public bool Edit { get; set; }
        public bool Delete { get; set; }
    }

    public class UpdatePermissionsDto
    {
        /// <summary>
        /// Has no AppServiceId, so it can only change the flags of an existing permission, never
        /// move it to another area.
        /// </summary>
        public Guid Id { get; set; }
        public bool View { get; set; }
        public bool Add { get; set; }
        public bool Edit { get; set; }
        public bool Delete { get; set; }
    }
}

namespace DataLayer.Dtos.RoleDto
{
    public class CreateRoleDto
    {
        public string Name { get; set; }
        public List<DataLayer.Dtos.PermissionsDto.CreatePermissionDto> Permissions { get; set; } = new();
    }
}

namespace DataLayer.Dtos.RoleDto.UpdateRoleDto
{
    public class UpdateRoleDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}

namespace DataLayer.Dtos.StaffDto
{
    public class AddStaffDto
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// Nullable because staff may have no role; User.RoleId is also nullable and is cleared
        /// when its role is deleted.
        /// </summary>
        public Guid? RoleId { get; set; }
    }

    /// <summary>
    /// Has no Email, so a staff member's sign-in email cannot be changed through this shape.
    /// </summary>
    public class UpdateStaffDto
    {
        public Guid Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public Guid? RoleId { get; set; }
        /// <summary>
        /// Nullable, so a request may leave it out.
        /// </summary>
        public StaffStatus? Status { get; set; }
    }
}

namespace DataLayer.Dtos.AdminDtos.SubscriberDto
{
    public class AddSubscriberDto
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string FirmName { get; set; }
        public string Country { get; set; }
    }

    /// <summary>
    /// Carries no Id or Email; the subscriber to update is not identified by this body.
    /// </summary>
    public class UpdateSubscriberDto
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public string FirmName { get; set; }
        public string Country { get; set; }
    }
}

namespace DataLayer.Dtos.AdminDtos.MembershipDto
{
    public class UpdatePackageMemeberShipDto
    {
        public Guid Id { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Length of the plan in days, as in the seeded packages (30, 90, 365).
        /// </summary>
        public int Days { get; set; }
        public string Description { get; set; }
    }
}

namespace DataLayer.Dtos.AdminDtos.AdminStripeDto
{
    public class StripeSettingsDto
    {
        public string PublishableKey { get; set; }
        public string SecretKey { get; set; }
    }
}

namespace DataLayer.Dtos.BillingDtos
{
    public class SubscribePlanDto
    {
        public Guid PackageId { get; set; }
        public string PaymentMethodId { get; set; }
    }
}

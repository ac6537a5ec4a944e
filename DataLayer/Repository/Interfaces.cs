/*
 * Declares the repository contracts of the data layer, one interface per namespace: sign-in,
 * profiles, roles, staff, subscribers, memberships, payment settings, payments and billing. Every
 * member returns a Task. Most return a Task<ResponseType> that carries a status code, a title and
 * data, while the GetUserAsync members return the User entity itself. Several user-side and
 * admin-side interfaces come in pairs with similar members, and IUserRepository declares no
 * member. In this document ProfileRepository implements both IProfileRepository and
 * IAdminProfileRepository.
 */
using DataLayer.Dtos.AdminDtos.AdminStripeDto;
using DataLayer.Dtos.AdminDtos.AuthDto;
using DataLayer.Dtos.AdminDtos.MembershipDto;
using DataLayer.Dtos.AdminDtos.SubscriberDto;
using DataLayer.Dtos.BillingDtos;
using DataLayer.Dtos.PermissionsDto;
using DataLayer.Dtos.ProfileDto;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.StaffDto;
using DataLayer.Dtos.UserDto;
using DataLayer.Utils;
using EzPrms.Configurations;
using EzPrms.Models;

namespace DataLayer.Repository.UserRepo
{
    public interface IUserRepository
    {
    }
}

namespace DataLayer.Repository.AuthRepo
{
    public interface IAuthRepository
    {
        Task<ResponseType> RegisterUser(User user);
        Task<ResponseType> Login(LoginUserDto loginUserDto);
        /// <summary>
        /// The one-time code is an argument, so the caller makes it and this member only receives
        /// it; the other members here that take an int otp work the same way.
        /// </summary>
        Task<ResponseType> GenerateOtp(User user, int otp);
        Task<ResponseType> validateOtp(User user, int otp);
        /// <summary>
        /// Takes an email address and a caller-made code instead of a User, unlike GenerateOtp.
        /// </summary>
        Task<ResponseType> ResetPassword(string email, int otp);
        Task<ResponseType> ResendEmail(ResendEmailDto resendEmailDto);
        Task<ResponseType> VerifyResetPasswordOtp(ResetPasswordDto resetPasswordDto);
        Task<ResponseType> VerifyAccount(Guid userId);
        Task<ResponseType> Me(Guid userId);
    }
}

namespace DataLayer.Repository.AdminRepo.AdminAuthRepo
{
    public interface IAdminAuthRepository
    {
        Task<ResponseType> Login(AdminLoginDto adminLoginDto);
        Task<ResponseType> GenerateOtp(User user, int otp);
        Task<ResponseType> validateOtp(User user, int otp);
        Task<ResponseType> Me(Guid userId);
        Task<ResponseType> ResetPassword(string email, int otp);
        Task<ResponseType> VerifyResetPasswordOtp(ResetPasswordDto resetPasswordDto);
    }
}

namespace DataLayer.Repository.ProfileRepo
{
    public interface IProfileRepository
    {
        /// <summary>
        /// ProfileRepository, further down, looks up the user by this id for UpdateProfile, GetUser
        /// and the two-factor members, and answers 404 when no user has it.
        /// </summary>
        Task<ResponseType> UpdateProfile(UpdateUserDto updateUserDto, Guid userId);
        Task<ResponseType> GenerateTwoFactorEmailOtp(Guid userId, int otp);
        Task<ResponseType> GenerateTwoFactorPhoneOtp(Guid userId, int otp);
        Task<ResponseType> VerifyTwoFactorEmailOtp(Guid userId, int otp);
        Task<ResponseType> VerifyTwoFactorPhoneOtp(Guid userId, int otp);
        /// <summary>
        /// Turning email two-factor off takes two calls: this one sends a code by email, and
        /// ConfirmDisableTwoFactorEmailOtp takes that code and switches email two-factor off.
        /// </summary>
        Task<ResponseType> DisableTwoFactorEmailOtp(Guid userId, int otp);
        Task<ResponseType> ConfirmDisableTwoFactorEmailOtp(Guid userId, int otp);
        Task<ResponseType> GetUser(Guid userId);
        /// <summary>
        /// The overloads share a name but differ in effect: the Guid-only one reads whether the
        /// profile still needs setting up, and the one with a SetNewProfileDto fills the profile in
        /// and clears that flag.
        /// </summary>
        Task<ResponseType> SetNewProfile(Guid userId);
        Task<ResponseType> SetNewProfile(SetNewProfileDto setNewProfileDto, Guid userId);
        Task<User> GetUserAsync(Guid userId);
        /// <summary>
        /// Receives a User whose new password is already set; the implementation below saves the
        /// whole entity as it is.
        /// </summary>
        Task<ResponseType> ChangePassword(User user);
    }
}

namespace DataLayer.Repository.AdminRepo.AdminProfileRepo
{
    public interface IAdminProfileRepository
    {
        Task<ResponseType> GetUser(Guid userId);
        Task<ResponseType> UpdateProfile(UpdateUserDto updateUserDto, Guid userId);
        /// <summary>
        /// type is "email" or "phone" in any letter case; ProfileRepository answers 409 for
        /// anything else, null included, before it looks for the user.
        /// </summary>
        Task<ResponseType> GenerateTwoFactorOtp(Guid userId, int otp, string type);
        /// <summary>
        /// Unlike the user-side verify members, a right code flips the chosen kind of two-factor to
        /// its other state, so the same two calls both enable and disable it.
        /// </summary>
        Task<ResponseType> VerifyTwoFactorOtp(Guid userId, int otp, string type);
        Task<ResponseType> SetNewProfile(Guid userId);
        Task<ResponseType> SetNewProfile(SetNewProfileDto setNewProfileDto, Guid userId);
        Task<User> GetUserAsync(Guid userId);
        Task<ResponseType> ChangePassword(User user);
    }
}

namespace DataLayer.Repository.RoleRepo
{
    public interface IRoleRepository
    {
        Task<ResponseType> CreateRole(CreateRoleDto createRoleDto, Guid userId);
        Task<ResponseType> GetRoles(int pageNo, int pageSize, Guid userId, string roleName);
        Task<User> GetUserAsync(Guid userId);
        Task<ResponseType> DeleteRole(Guid roleId);
        Task<ResponseType> GetAppServices();
        /// <summary>
        /// The type is written out in full because the class UpdateRoleDto sits in a namespace of
        /// the same name, and the usings above do not import that namespace.
        /// </summary>
        Task<ResponseType> UpdateRole(DataLayer.Dtos.RoleDto.UpdateRoleDto.UpdateRoleDto updateRoleDto);
        Task<ResponseType> UpdatePermissions(List<UpdatePermissionsDto> updatePermissionsDtos);
        Task<ResponseType> ViewRolesForDDL(Guid userId);
    }
}

namespace DataLayer.Repository.AdminRepo.AdminRoleRepo
{
    /// <summary>
    /// Declares nothing of its own, so it has exactly the members of IRoleRepository.
    /// </summary>
    public interface IAdminRoleRepository : DataLayer.Repository.RoleRepo.IRoleRepository
    {
    }
}

namespace DataLayer.Repository.StaffRepo
{
    public interface IStaffRepository
    {
        Task<ResponseType> AddStaff(AddStaffDto addStaffDto, Guid userId);
        Task<ResponseType> ViewStaff(int pageNo, int pageSize, Guid userId, string name, string email, string phone, string role, StaffStatus? status);
        Task<User> GetUserAsync(Guid userId);
        Task<ResponseType> DeleteStaff(Guid staffId);
        Task<ResponseType> UpdateStaff(UpdateStaffDto updateStaffDto);
    }
}

namespace DataLayer.Repository.AdminRepo.AdminStaffRepo
{
    public interface IAdminStaffRepository
    {
        Task<ResponseType> AddStaff(AddStaffDto addStaffDto, Guid userId);
        Task<ResponseType> ViewAllStaff(int pageNo, int pageSize, Guid userId, string name, string email, string phone);
        Task<User> GetUserAsync(Guid userId);
        Task<ResponseType> DeleteStaff(Guid staffId);
        Task<ResponseType> UpdateStaff(UpdateStaffDto updateStaffDto);
    }
}

namespace DataLayer.Repository.AdminRepo.AdminSubscriberRepo
{
    public interface IAdminSubscriberRepository
    {
        Task<ResponseType> GetAllSubscribers(Guid userId, int pageNo, int pageSize, string firstName, string lastName, string phone, string email, UserStatuses? status);
        Task<User> GetUserAsync(Guid userId);
        Task<ResponseType> DeleteSubscriber(Guid subscriberId);
        Task<ResponseType> AddSubscriber(AddSubscriberDto addSubscriberDto);
        Task<ResponseType> UpdateSubscriberStatus(UserStatuses userStatus, Guid userId);
        Task<ResponseType> UpdateSubscriberPackage(string type, int days, Guid userId);
        Task<ResponseType> UpdateSubscriberProfile(UpdateSubscriberDto updateSubscriberDto, Guid userId);
    }
}

namespace DataLayer.Repository.AdminRepo.AdminMembershipRepo
{
    public interface IAdminMembershipRepository
    {
        Task<ResponseType> ViewAllPackages();
        Task<ResponseType> Updatepackage(List<UpdatePackageMemeberShipDto> updatePackageMemeberShipDto);
    }
}

namespace DataLayer.Repository.AdminRepo.AdminStripeRepo
{
    public interface IAdminStripeRepository
    {
        Task<ResponseType> CreateOrUpdateSettings(StripeSettingsDto stripeSettingsDto);
        Task<ResponseType> GetSettings();
    }
}

namespace DataLayer.Repository.AdminRepo.AdminPaymentsRepo
{
    public interface IAdminPaymentsRepository
    {
        Task<ResponseType> ViewAllPayments(int pageNo, int pageSize, string name, string email, string package, DateTime? startDate, DateTime? endDate);
    }
}

namespace DataLayer.Repository.BillingRepo
{
    public interface IBillingRepository
    {
        Task<ResponseType> ViewAllPackages(Guid userId);
        /// <summary>
        /// The only member in these interfaces that takes a CancellationToken, so a caller can
        /// cancel a plan choice while it runs.
        /// </summary>
        Task<ResponseType> ChoosePlan(SubscribePlanDto subscribePlanDto, Guid userId, CancellationToken token);
        /// <summary>
        /// Takes neither a user id nor filters, unlike ViewAllPackages and ChoosePlan in the same
        /// interface; ActiveBilling takes no arguments either.
        /// </summary>
        Task<ResponseType> BillingHistory(int pageNo, int pageSize);
        Task<ResponseType> ActiveBilling();
    }
}

/*
 * Adds, updates, lists and deletes staff through the staff repository. Deletion first checks the
 * acting admin's own password against its stored hash. A mismatch here returns 409, where the role
 * and subscriber services return 403 for the same check.
 */
using BusinessLayer.Services.AuthServices;
using DataLayer.Dtos.StaffDto;
using DataLayer.Repository.AdminRepo.AdminStaffRepo;
using DataLayer.Utils;

namespace BusinessLayer.Services.AdminServices.AdminStaffServices
{
    public class AdminStaffService : IAdminStaffService
    {
        private readonly IAdminStaffRepository _adminStaffRepository;
        public AdminStaffService(IAdminStaffRepository adminStaffRepository)
        {
            _adminStaffRepository = adminStaffRepository;
        }

        public async Task<ResponseType> AddStaff(AddStaffDto addStaffDto, Guid userId)
        {
            return await _adminStaffRepository.AddStaff(addStaffDto, userId);
        }

        /// <summary>
        /// The password is checked against the user loaded for userId, the caller, not against the
        /// staff member being deleted.
        /// </summary>
        public async Task<ResponseType> DeleteStaff(Guid staffId, string password, Guid userId)
        {
            var user = await _adminStaffRepository.GetUserAsync(userId);
            if (!PasswordConfigurations.Verify(password, user.Password))
            {
                return new ResponseType
                {
                    StatusCode = 409,
                    Title = "Incorrect password."
                };
            }
            return await _adminStaffRepository.DeleteStaff(staffId);
        }

        public async Task<ResponseType> UpdateStaff(UpdateStaffDto updateStaffDto)
        {
            return await _adminStaffRepository.UpdateStaff(updateStaffDto);
        }

        /// <summary>
        /// Name, email and phone filters and paging pass through unchanged, along with the acting
        /// user's id.
        /// </summary>
        public async Task<ResponseType> ViewAllStaff(int pageNo, int pageSize, Guid userId, string name, string email, string phone)
        {
            return await _adminStaffRepository.ViewAllStaff(pageNo, pageSize, userId, name, email, phone);
        }
    }
}

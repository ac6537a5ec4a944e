/*
 * Manages admin roles and their permissions through the role repository. Creating, listing,
 * updating and the dropdown listing are forwarded unchanged. Deleting a role first asks the acting
 * admin to confirm their own password against the stored hash, and returns 403 on a mismatch.
 */
using BusinessLayer.Services.AuthServices;
using DataLayer.Dtos.PermissionsDto;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.RoleDto.UpdateRoleDto;
using DataLayer.Repository.AdminRepo.AdminRoleRepo;
using DataLayer.Utils;

namespace BusinessLayer.Services.AdminServices.AdminRoleServices
{
    public class AdminRoleService : IAdminRoleService
    {
        private readonly IAdminRoleRepository _adminRoleRepository;
        public AdminRoleService(IAdminRoleRepository adminRoleRepository)
        {
            _adminRoleRepository = adminRoleRepository;
        }

        public async Task<ResponseType> CreateRole(CreateRoleDto createRoleDto, Guid userId)
        {
            return await _adminRoleRepository.CreateRole(createRoleDto, userId);
        }

        public async Task<ResponseType> GetAppServices()
        {
            return await _adminRoleRepository.GetAppServices();
        }

        /// <summary>
        /// Paging, the acting user's id and the roleName filter all go to the repository unchanged.
        /// Filtering and paging happen there.
        /// </summary>
        public async Task<ResponseType> GetRoles(int pageNo, int pageSize, Guid userId, string roleName)
        {
            return await _adminRoleRepository.GetRoles(pageNo, pageSize, userId, roleName);
        }

        /// <summary>
        /// The password belongs to the acting admin (userId), not to the role. Only after it
        /// matches is the role removed.
        /// </summary>
        public async Task<ResponseType> DeleteRole(Guid roleId, string password , Guid userId)
        {

            var user = await _adminRoleRepository.GetUserAsync(userId);
            if (!PasswordConfigurations.Verify(password, user.Password))
            {
                return new ResponseType
                {
                    StatusCode = 403,
                    Title = "Provided password is invalid"
                };
            }
            return await _adminRoleRepository.DeleteRole(roleId);
        }

        public async Task<ResponseType> UpdateRole(UpdateRoleDto updateRoleDto)
        {
            return await _adminRoleRepository.UpdateRole(updateRoleDto);
        }

        /// <summary>
        /// All permission updates in the list go to the repository in one call.
        /// </summary>
        public async Task<ResponseType> UpdatePermissions(List<UpdatePermissionsDto> updatePermissionsDtos)
        {
            return await _adminRoleRepository.UpdatePermissions(updatePermissionsDtos);
        }

        public async Task<ResponseType> ViewRolesForDDL(Guid userId)
        {
            return await _adminRoleRepository.ViewRolesForDDL(userId);
        }
    }
}

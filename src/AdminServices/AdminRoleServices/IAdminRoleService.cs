/*
 * Sets out role creation, paged listing, password-confirmed deletion, permission and role updates,
 * the app services list, and a dropdown role listing.
 */
using DataLayer.Dtos.PermissionsDto;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.RoleDto.UpdateRoleDto;
using DataLayer.Utils;

namespace BusinessLayer.Services.AdminServices.AdminRoleServices
{
    public interface IAdminRoleService
    {
        Task<ResponseType> CreateRole(CreateRoleDto createRoleDto, Guid userId);
        Task<ResponseType> GetRoles(int pageNo, int pageSize, Guid userId, string roleName);
        Task<ResponseType> DeleteRole(Guid roleId ,string password, Guid userId);
        Task<ResponseType> GetAppServices();
        Task<ResponseType> UpdatePermissions(List<UpdatePermissionsDto> updatePermissionsDtos);
        Task<ResponseType> UpdateRole(UpdateRoleDto updateRoleDto);
        Task<ResponseType> ViewRolesForDDL(Guid userId);
    }
}

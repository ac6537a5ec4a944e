/*
 * Declares role management: creation, paged listing, deletion, permission and role updates,
 * listing app services and a user-scoped role list, each returning a Task of ResponseType.
 */
using DataLayer.Dtos.PermissionsDto;
using DataLayer.Dtos.RoleDto;
using DataLayer.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DataLayer.Dtos.RoleDto.UpdateRoleDto;

namespace BusinessLayer.Services.RoleServices
{
    public interface IRoleService
    {
        Task<ResponseType> CreateRole(CreateRoleDto createRoleDto, Guid userId);
        /// <summary>
        /// userId follows the paging values here, so positional callers must keep this order.
        /// </summary>
        Task<ResponseType> GetRoles(int pageNo, int pageSize, Guid userId,string roleName);
        Task<ResponseType> DeleteRole(Guid roleId, string password, Guid userId);
        Task<ResponseType> GetAppServices();
        Task<ResponseType> UpdatePermissions(List<UpdatePermissionsDto> updatePermissionsDtos);
        Task<ResponseType> UpdateRole(UpdateRoleDto updateRoleDto);
        Task<ResponseType> ViewRolesForDDL(Guid userId);
    }
}

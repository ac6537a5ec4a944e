/*
 * Manages the roles a user owns, each with one permission row per app service, and lists them for
 * paging and for drop-downs. CreateRole reads every app service to build the role's full
 * permission set. GetRoles projects roles with their permissions into the shared paged answer from
 * RepositoryBase. UpdateRole changes only the name, while UpdatePermissions edits existing
 * permission rows by their own ids. Results come back as ResponseType with 200, 404 or 409.
 */
using DataLayer.Dtos.PermissionsDto;
using DataLayer.Dtos.RoleDto;
using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.RoleRepo
{
    // Roles of a firm owner (or admin), each with one permission row per app service.
    public class RoleRepository : RepositoryBase, IRoleRepository, DataLayer.Repository.AdminRepo.AdminRoleRepo.IAdminRoleRepository
    {
        public RoleRepository(PrmsDbContext context) : base(context)
        {
        }

        public async Task<ResponseType> CreateRole(CreateRoleDto createRoleDto, Guid userId)
        {
            // Names are unique only per owner: two owners may each have a role with the same name,
            // but a repeated name for the same owner answers 409.
            if (await _context.Roles.AnyAsync(r => r.UserId == userId && r.Name == createRoleDto.Name))
            {
                return new ResponseType
                {
                    StatusCode = 409,
                    Title = "Role already exists."
                };
            }

            var role = new Role
            {
                Id = Guid.NewGuid(),
                Name = createRoleDto.Name,
                UserId = userId
            };
            // A null permissions list is treated as empty, so the role still gets a row for every
            // app service, with all flags false.
            var given = createRoleDto.Permissions ?? new List<CreatePermissionDto>();
            // Permission rows follow the app services stored in the database, not the request. An
            // entry whose AppServiceId matches no app service is dropped, and a service with no
            // entry gets all flags false.
            foreach (var appService in await _context.AppServices.ToListAsync())
            {
                // If the request lists the same app service more than once, the first entry wins.
                var permission = given.FirstOrDefault(p => p.AppServiceId == appService.Id);
                role.Permissions.Add(new Permission
                {
                    Id = Guid.NewGuid(),
                    AppServiceId = appService.Id,
                    View = permission?.View ?? false,
                    Add = permission?.Add ?? false,
                    Edit = permission?.Edit ?? false,
                    Delete = permission?.Delete ?? false
                });
            }
            _context.Roles.Add(role);
            // This one save inserts the role together with all of its permission rows.
            await _context.SaveChangesAsync();

            return new ResponseType
            {
                StatusCode = 200,
                Title = "Role created successfully.",
                Data = new { role.Id, role.Name }
            };
        }

        public async Task<ResponseType> GetRoles(int pageNo, int pageSize, Guid userId, string roleName)
        {
            var query = _context.Roles.Where(r => r.UserId == userId);
            if (!string.IsNullOrWhiteSpace(roleName))
            {
                // The name filter is a case-insensitive substring match, so "adm" matches "Admin".
                query = query.Where(r => r.Name.ToLower().Contains(roleName.ToLower()));
            }

            // The query is not run here. PagedAsync counts it and then fetches one page, and each
            // role's permissions are ordered by app service name.
            var roles = query
                .OrderBy(r => r.Name)
                .Select(r => new
                {
                    r.Id,
                    r.Name,
                    r.CreatedAt,
                    Permissions = r.Permissions
                        .OrderBy(p => p.AppService.Name)
                        .Select(p => new
                        {
                            p.Id,
                            p.AppServiceId,
                            AppServiceName = p.AppService.Name,
                            p.View,
                            p.Add,
                            p.Edit,
                            p.Delete
                        }).ToList()
                });
            return await PagedAsync(roles, pageNo, pageSize, "Roles found.");
        }

        public async Task<ResponseType> DeleteRole(Guid roleId)
        {
            var role = await _context.Roles.FirstOrDefaultAsync(r => r.Id == roleId);
            if (role is null)
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Title = "Role not found."
                };
            }

            _context.Roles.Remove(role);
            await _context.SaveChangesAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Role deleted successfully."
            };
        }

        public async Task<ResponseType> GetAppServices()
        {
            // App services are ordered by Id, so repeated calls return them in the same order.
            var appServices = await _context.AppServices
                .OrderBy(a => a.Id)
                .Select(a => new { a.Id, a.Name })
                .ToListAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = "App services found.",
                Data = appServices
            };
        }

        public async Task<ResponseType> UpdateRole(DataLayer.Dtos.RoleDto.UpdateRoleDto.UpdateRoleDto updateRoleDto)
        {
            var role = await _context.Roles.FirstOrDefaultAsync(r => r.Id == updateRoleDto.Id);
            if (role is null)
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Title = "Role not found."
                };
            }

            // Only the name changes here. Permission flags are changed through UpdatePermissions,
            // by permission row id.
            role.Name = updateRoleDto.Name;
            await _context.SaveChangesAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Role updated successfully.",
                Data = new { role.Id, role.Name }
            };
        }

        public async Task<ResponseType> UpdatePermissions(List<UpdatePermissionsDto> updatePermissionsDtos)
        {
            var ids = updatePermissionsDtos.Select(p => p.Id).ToList();
            var permissions = await _context.Permissions.Where(p => ids.Contains(p.Id)).ToListAsync();
            // Found rows are compared with the distinct requested ids, so a repeated id does not
            // cause a 404. Any id missing from the database answers 404 before anything is
            // changed.
            if (permissions.Count != ids.Distinct().Count())
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Title = "Permission not found."
                };
            }

            // Duplicate DTOs update the same tracked row, so the last one's flags win. For
            // example, two entries for one id, with View true and then View false, leave View
            // false.
            foreach (var dto in updatePermissionsDtos)
            {
                var permission = permissions.First(p => p.Id == dto.Id);
                permission.View = dto.View;
                permission.Add = dto.Add;
                permission.Edit = dto.Edit;
                permission.Delete = dto.Delete;
            }
            await _context.SaveChangesAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Permissions updated successfully."
            };
        }

        public async Task<ResponseType> ViewRolesForDDL(Guid userId)
        {
            // Returns only Id and Name, sorted by name and not paged, for filling a drop-down
            // list.
            var roles = await _context.Roles
                .Where(r => r.UserId == userId)
                .OrderBy(r => r.Name)
                .Select(r => new { r.Id, r.Name })
                .ToListAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Roles found.",
                Data = roles
            };
        }
    }
}

/*
 * Manages admin roles and their per-service permission rows through an EF Core context, returning
 * a ResponseType with an HTTP status code, title and optional data instead of throwing. A role
 * belongs to an account, which is the caller's ParentId when set and otherwise the caller's own
 * Id, so sub-users and their parent share one role list. CreateRole adds a role with one all-false
 * permission row per chosen app service; UpdatePermissions later changes those flags; and
 * UpdateRole renames a role and syncs which services it covers. Apart from GetUserAsync and the
 * private lookup, each method catches any exception and turns it into a 500 response.
 */
using AutoMapper;
using DataLayer.Configurations;
using DataLayer.Dtos.AppServicesDto;
using DataLayer.Dtos.PermissionsDto;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.RoleDto.UpdateRoleDto;
using DataLayer.Utils;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace DataLayer.Repository.AdminRepo.AdminRoleRepo
{
    public class AdminRoleRepository : IAdminRoleRepository
    {
        /// <summary>
        /// Each writing method makes its changes on this context and then calls SaveChangesAsync
        /// once, so a role and its permission changes are committed together or not at all.
        /// </summary>
        private readonly PrmsDbContext _context;
        private readonly IMapper _mapper;
        public AdminRoleRepository(PrmsDbContext context,IMapper mapper)
        {
            _context = context;
            _mapper = mapper;
        }
        public async Task<ResponseType> CreateRole(CreateRoleDto createRoleDto, Guid userId)
        {
            try
            {
                var user = await _context.Users.FindAsync(userId);
                // Roles are stored under the account owner: a sub-user with ParentId P gets UserId
                // = P, while a top-level user gets its own Id. If no user is found, accountId is
                // null.
                var accountId = user?.ParentId != null ? user?.ParentId : user?.Id;
                var roleAdd = new Role
                {
                    RoleName = createRoleDto.RoleName,
                    UserId = accountId,
                    Permissions = new List<Permission>()
                };
                // Permissions are attached through the role's navigation collection, so EF Core
                // links each one to this role when it saves.
                _context.Roles.Add(roleAdd);
                // The loop walks the IDs in the table, not the request, so requested IDs with no
                // AppService row are skipped and a duplicated ID still yields one permission. For
                // example, a request of {A, A, X} against a table of {A, B} creates only A.
                var allAppServices = await _context.AppServices.Select(x => x.Id).ToListAsync();
                foreach (var appService in allAppServices)
                {
                    if (createRoleDto.AppServices.Contains(appService))
                    {
                        var permission = new Permission
                        {
                            IsView = false,
                            IsCreate = false,
                            IsUpdate = false,
                            IsDelete = false,
                            IsImport = false,
                            IsExport = false,
                            AppServiceId = appService,
                            RoleId = roleAdd.Id
                        };
                        roleAdd.Permissions.Add(permission);
                    }
                }
                // A single save inserts the role and all of its permission rows.
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = StatusCodes.Status200OK, Title = "Role created successfully." };
            }
            catch (Exception)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = "Server error! Something went wrong." };
            }
        }

        public async Task<ResponseType> GetAppServices()
        {
            try
            {
                // Only admin-type services are offered here, although CreateRole accepts any ID
                // that exists in the table.
                var dataFound = await _context.AppServices.Where(x => x.AppServiceType == AppServiceType.admin).ToListAsync();
                if(dataFound.Count > 0)
                {
                    var viewServices = dataFound.Select(appService => new ViewAppServicesDto
                    {
                        Id = appService.Id,
                        Name = appService.Name
                    }).ToList();
                    return new ResponseType { StatusCode = StatusCodes.Status200OK, Title = "Data found.", Data = viewServices };
                }
                // An empty result is reported as 404 rather than as a 200 with an empty list.
                return new ResponseType { StatusCode = StatusCodes.Status404NotFound,Title = "Data not found." };

            }
            catch(Exception ex)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }
        }

        public async Task<ResponseType> GetRoles(int pageNo, int pageSize, Guid userId,string roleName)
        {
            try
            {
                var user = await _context.Users.FindAsync(userId);
                // If the user is not found, reading user.Id throws, and the catch turns that into
                // a 500.
                var parentId = user?.ParentId != null ? user.ParentId : user.Id;
                // The scope is roles owned by the account itself or by any of its sub-users.
                // Permissions and their AppService are loaded eagerly because the mapping below
                // reads AppService.Name.
                IQueryable<Role> viewResult = _context.Roles.Where(u => u.User.Id == parentId || u.User.ParentId == parentId)
                    .OrderByDescending(x => x.CreatedAt)
                    .Include(p => p.Permissions)
                    .ThenInclude(permission => permission.AppService);
                if (roleName != null)
                {
                    // The match is a case-insensitive substring test, since both sides are
                    // lowered. A null roleName applies no filter.
                    viewResult = viewResult.Where(x => x.RoleName.ToLower().Contains(roleName.ToLower()));
                }
                // pageNo is zero-based. For example, pageNo 2 with pageSize 10 skips 20 rows and
                // returns rows 21 to 30.
                var skip = pageNo * pageSize;
                var dataFound = await viewResult
                    .OrderByDescending(x => x.CreatedAt).Skip(skip).Take(pageSize).ToListAsync();
                // Count runs as a separate, synchronous query over the whole filtered set, not
                // just the page, so totalItems is the full number of matches.
                var totalItems = viewResult.Count();
                var viewData = new List<ViewRoleDto>();
                foreach (var data in dataFound)
                {
                   var viewRolDto = new ViewRoleDto();
                   viewRolDto.Id = data.Id;
                    viewRolDto.RoleName = data.RoleName;
                    viewRolDto.viewPermissionDtos = new List<ViewPermissionDto>();
                    foreach (var permission in  data.Permissions)
                    {
                        var result = new ViewPermissionDto();
                        result.Id = permission.Id;
                        result.IsView = permission.IsView;
                        result.IsCreate = permission.IsCreate;
                        result.IsUpdate = permission.IsUpdate;
                        result.IsDelete= permission.IsDelete;
                        result.IsImport= permission.IsImport;
                        result.IsExport= permission.IsExport;
                        result.AppServiceId= permission.AppServiceId;
                        result.ServiceName = permission.AppService.Name;
                        viewRolDto.viewPermissionDtos.Add(result);
                    }
                    viewData.Add(viewRolDto);
                }

                // With 25 matches, skip 20 and pageSize 10, the test is 25 > 30, which is false,
                // so this is the last page. hasPrevious is true for any page after page 0.
                var hasNext = totalItems > skip + pageSize;
                var hasPrevious = pageNo > 0;
                var toalRecords = totalItems;
                // The division is done as a double so Ceiling can round up: 25 records at 10 per
                // page gives 2.5, which becomes 3 pages.
                var totalPages = (int)Math.Ceiling(toalRecords / (double)pageSize);
                // A page past the end returns 404 even when matching roles exist on earlier pages.
                if(viewData.Count > 0)
                {
                    return new ResponseType { StatusCode = StatusCodes.Status200OK, Title = "Data found.",
                        Data = new { 
                            HasNext      = hasNext,
                            HasPrevious  = hasPrevious,
                            CurrentPage  = pageNo, 
                            TotalRecords = toalRecords, 
                            TotalPage    =  totalPages, 
                            Data         = viewData } };
                }
                return new ResponseType { StatusCode = StatusCodes.Status404NotFound, Title = "Data not found." };

            }
            catch (Exception)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = "Server error! Something went wrong." };
            }
        }

        /// <summary>
        /// Returns null when no user has this Id. This method has no try/catch, so exceptions reach
        /// the caller.
        /// </summary>
        public async Task<User> GetUserAsync(Guid userId)
        {
            return await _context.Users.FindAsync(userId);
        }

        public async Task<ResponseType> DeleteRole(Guid roleId)
        {
            try
            {
                // Permissions are included so they can be removed explicitly before the role. This
                // avoids depending on how cascade delete is configured.
                var result = await _context.Roles.Include(r => r.Permissions).FirstOrDefaultAsync(r => r.Id == roleId);
                if (result != null)
                {
                    _context.Permissions.RemoveRange(result.Permissions);
                    _context.Roles.Remove(result);
                    await _context.SaveChangesAsync();
                    return new ResponseType { StatusCode = StatusCodes.Status200OK, Title = "Role deleted successfully." };
                }
                return new ResponseType { StatusCode = StatusCodes.Status404NotFound, Title = "Role not found." };
            }
            catch (Exception)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = "Server error! Something went wrong." };
            }
        }

        /// <summary>
        /// Matches the name exactly and across all accounts, returning the first match or null.
        /// </summary>
        private async Task<Role> GetRoleByNameAsync(string roleName)
        {
            return await _context.Roles.Where(r => r.RoleName == roleName).FirstOrDefaultAsync();
        }

        public async Task<ResponseType> UpdatePermissions(List<UpdatePermissionsDto> updatePermissionsDtos)
        {
            try
            {
                var permissionIds = updatePermissionsDtos.Select(dto => dto.Id).ToList();
                // All targeted permissions are loaded in one query and then matched in memory per
                // DTO.
                var permissionsToUpdate = await _context.Permissions.Where(permission => permissionIds.Contains(permission.Id)).ToListAsync();
                foreach (var dto in updatePermissionsDtos)
                {
                    var permissionToUpdate = permissionsToUpdate.FirstOrDefault(p => p.Id == dto.Id);
                    // The first unknown Id returns 404 before SaveChangesAsync runs, so mappings
                    // already applied to earlier DTOs are not persisted by this call.
                    if (permissionToUpdate == null)
                    {
                        return new ResponseType { StatusCode = StatusCodes.Status404NotFound, Title = "Permission not found." };
                    }
                    // AutoMapper copies the DTO onto the tracked entity in place, so change
                    // tracking picks up the edits for the save below.
                    _mapper.Map(dto, permissionToUpdate);
                }
                await _context.SaveChangesAsync();
                // The response data is the list of tracked entities after their values have been
                // saved.
                return new ResponseType { StatusCode = StatusCodes.Status200OK, Title = "Permissions updated successfully.", Data = permissionsToUpdate };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }
        }

        public async Task<ResponseType> UpdateRole(UpdateRoleDto updateRoleDto)
        {
            try
            {
                var roleToUpdate = await _context.Roles.FindAsync(updateRoleDto.Id);
                if (roleToUpdate == null)
                {
                    return new ResponseType { StatusCode = StatusCodes.Status404NotFound, Title = "Role not found." };
                }
                var role = roleToUpdate;
                role.RoleName = updateRoleDto.RoleName;
                // UpdatedAt is stamped in UTC each time, even if the name is unchanged.
                role.UpdatedAt = DateTime.UtcNow;
                _context.Roles.Update(role);

                // These are the services the role currently covers. They are compared with the
                // request to decide which rows to add and which to remove.
                var existingAppIds = await _context.Permissions
                    .Where(c => c.RoleId == role.Id)
                    .Select(p => p.AppServiceId)
                    .ToListAsync();

                var appIdsToAdd = updateRoleDto.AppServiceIds;

                // For example, existing {A, B} and requested {B, C} adds C and removes A. B keeps
                // its row and flags. New rows take Permission's default flag values.
                foreach (var appIdToAdd in appIdsToAdd.Except(existingAppIds).ToList())
                {
                    var newPermission = new Permission
                    {
                        RoleId = role.Id,
                        AppServiceId = appIdToAdd
                    };
                    _context.Permissions.Add(newPermission);
                }

                // Except yields distinct values, so a repeated ID is processed once.
                var appIdsToRemove = existingAppIds.Except(appIdsToAdd).ToList();

                foreach (var appIdToRemove in appIdsToRemove)
                {
                    // Each removal runs its own lookup query. A row that is already gone is
                    // skipped quietly.
                    var permissionToRemove = await _context.Permissions
                        .FirstOrDefaultAsync(p => p.RoleId == role.Id && p.AppServiceId == appIdToRemove);

                    if (permissionToRemove != null)
                    {
                        _context.Permissions.Remove(permissionToRemove);
                    }
                }

                // The rename, the additions and the removals are all committed in this one save.
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = StatusCodes.Status200OK, Title = "Role updated successfully." };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }
        }

        public async Task<ResponseType> ViewRolesForDDL(Guid userId)
        {
            try
            {
                var user = await _context.Users.FindAsync(userId);
                // Unlike GetRoles, this line reads user.ParentId without a null check. A missing
                // user throws here, and the catch reports it as a 500 with the exception message.
                var parentId = user.ParentId != null ? user.ParentId : user.Id;
                 // Uses the same account scope as GetRoles but returns only Id and name. The
                 // projection runs in the database and there is no paging or name filter.
                 var data = await _context.Roles.Where(u => u.User.Id == parentId || u.User.ParentId == parentId)
                    .OrderByDescending(x => x.CreatedAt).Select(r => new ViewRoleDDL
                    {
                      Id = r.Id,
                      RoleName = r.RoleName,
                    }).ToListAsync();
                if (data.Count > 0)
                {
                    return new ResponseType { StatusCode = StatusCodes.Status200OK, Title = "Data found.",Data=data };
                }
                return new ResponseType { StatusCode = StatusCodes.Status404NotFound, Title = "Data not found." };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }
        }
    }
}

/*
 * Manages roles and their per-service permissions through an EF Core context, and returns a
 * ResponseType holding an HTTP status code, a title and sometimes data. Roles are scoped to an
 * account: the caller's ParentId is used, or the caller's own Id when ParentId is null. That id
 * becomes the owner when a role is created and the filter when roles are listed. A role holds one
 * Permission row per chosen app service. CreateRole and UpdateRole give new rows view-only rights,
 * and UpdatePermissions changes the flags later. Only DeleteRole opens an explicit transaction;
 * the other writes rely on a single SaveChangesAsync call.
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
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
namespace DataLayer.Repository.RoleRepo
{
    public class RoleRepository : IRoleRepository
    {
        /// <summary>
        /// Shared by every method; entity changes are tracked here until SaveChangesAsync writes
        /// them.
        /// </summary>
        private readonly PrmsDbContext _context;
        /// <summary>
        /// Used only by UpdatePermissions to copy DTO values onto permission entities that the
        /// context already tracks.
        /// </summary>
        private readonly IMapper _mapper;

        public RoleRepository(PrmsDbContext context, IMapper mapper)
        {
            _context = context;
            _mapper = mapper;
        }
        /// <summary>
        /// The new role is owned by the caller's parent account, or by the caller when it has no
        /// parent. If no user matches userId, parentId and UserId end up null. Permissions are
        /// built only for ids in createRoleDto.AppServices that also exist in AppServices. For
        /// example, stored services {A, B, C} and a request of {B, X} give one permission, for B,
        /// and X is ignored.
        /// </summary>
        public async Task<ResponseType> CreateRole(CreateRoleDto createRoleDto, Guid userId)
        {
            try
            {
                // Fetch user information
                var getUser = await _context.Users.FindAsync(userId);

                // Determine the parent ID
                var parentId = getUser?.ParentId ?? getUser?.Id;

                // Create a new role
                var role = new Role
                {
                    RoleName = createRoleDto.RoleName,
                    UserId = parentId,
                    Permissions = new List<Permission>()
                };

                // Because each permission is added to role.Permissions, EF Core links it to the
                // role when changes are saved.
                _context.Roles.Add(role);

                // Get all app services
                var getAllAppServices = await _context.AppServices.Select(x => x.Id).ToListAsync();

                // Create permissions
                foreach (var item in getAllAppServices)
                {
                    // The loop runs over stored service ids, not over the request, so a service id
                    // repeated in the request still yields one permission.
                    if (createRoleDto.AppServices.Contains(item))
                    {
                        // New permissions start with view rights only; the flags are changed
                        // afterwards through UpdatePermissions.
                        var permission = new Permission
                        {
                            IsView = true,
                            IsCreate = false,
                            IsUpdate = false,
                            IsDelete = false,
                            IsImport = false,
                            IsExport = false,
                            AppServiceId = item,
                            RoleId = role.Id
                        };
                        role.Permissions.Add(permission);
                    }
                }

                // Save changes to the context
                await _context.SaveChangesAsync();

                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Role created successfully."
                };
            }
            catch (Exception ex)
            {
                // Any failure, for example a null AppServices list in the DTO, returns a fixed
                // message here instead of the exception text that most other methods put in Title.
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = "Server error! Something went wrong."
                };
            }
        }

        /// <summary>
        /// pageNo is zero-based. The method lists roles owned by the caller's account or by any
        /// user whose ParentId is that account, newest first, and returns one page together with
        /// paging totals.
        /// </summary>
        public async Task<ResponseType> GetRoles(int pageNo, int pageSize, Guid userId, string roleName)
        {
            try
            {
                var getUser = await _context.Users.FindAsync(userId);
                // When no user matches userId, getUser is null, and this line throws into the
                // catch block, which returns 500.
                var parentId = getUser.ParentId == null ? getUser.Id : getUser.ParentId;
                // Permissions and their AppService are loaded eagerly, so the mapping loop below
                // can read AppService.Name without further queries.
                IQueryable<Role> roleBaseQuery = _context.Roles.Where(u => u.User.Id == parentId || u.User.ParentId == parentId).OrderByDescending(x => x.CreatedAt).Include(p => p.Permissions).ThenInclude(permission => permission.AppService);

                if(roleName != null)
                {
                    // Both sides are lower-cased, so the match is a case-insensitive substring
                    // search. A null roleName skips the filter, and an empty string matches every
                    // role.
                    roleBaseQuery = roleBaseQuery.Where(x => x.RoleName.ToLower().Contains(roleName.ToLower())); 
                }

                // For example, pageNo 2 and pageSize 10 skip 20 roles and take roles 21 to 30.
                var skipCount = pageNo * pageSize;
                var rolesData = await roleBaseQuery.OrderByDescending(x => x.CreatedAt).Skip(skipCount).Take(pageSize).ToListAsync();
                // This runs as a separate, synchronous count over the filtered query without Skip
                // and Take, so it gives the total across all pages.
                var totalAvailableData = roleBaseQuery.Count();

               var viewRoleDtos = new List<ViewRoleDto>();
                foreach (var item in rolesData) 
                { 
                    var viewRoleDto = new ViewRoleDto();
                    viewRoleDto.Id = item.Id;
                    viewRoleDto.RoleName = item.RoleName;

                    viewRoleDto.viewPermissionDtos = new List<ViewPermissionDto>();
                    foreach (var permission in item.Permissions) {
                        var viewPermissionDto = new ViewPermissionDto();
                        viewPermissionDto.Id = permission.Id;
                        viewPermissionDto.IsView = permission.IsView;
                        viewPermissionDto.IsCreate = permission.IsCreate;
                        viewPermissionDto.IsUpdate = permission.IsUpdate;
                        viewPermissionDto.IsDelete = permission.IsDelete;
                        viewPermissionDto.IsImport = permission.IsImport;
                        viewPermissionDto.IsExport = permission.IsExport;
                        viewPermissionDto.AppServiceId = permission.AppServiceId;
                        viewPermissionDto.ServiceName = permission.AppService.Name;
                        viewRoleDto.viewPermissionDtos.Add(viewPermissionDto);
                    }
                    viewRoleDtos.Add(viewRoleDto);
                }

                // Worked example: 25 roles in total, pageNo 2 and pageSize 10 give skipCount 20.
                // Since 25 > 30 is false, there is no next page, and pageCount is ceiling(2.5) =
                // 3.
                bool hasNextPage = totalAvailableData > skipCount + pageSize;
                bool hasPreviousPage = pageNo > 0;
                int pageCount = (int)Math.Ceiling((double)totalAvailableData / pageSize);

                // An empty page returns 404 even when roles exist, for example when pageNo is past
                // the last page.
                if (viewRoleDtos.Count > 0)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Data found.",
                        Data = new { HasNextPage = hasNextPage, HasPreviousPage = hasPreviousPage, PageNo = pageNo, TotalAvailableData = totalAvailableData, TotalPage = pageCount, GetAllRoles = viewRoleDtos }
                    };
                }
                else
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "Data not found."
                    };
                }
            }
            catch(Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = "Server error! Something went wrong."
                };
            }
        }

        /// <summary>
        /// Returns null when no user has this id.
        /// </summary>
        public async Task<User?> GetUserAsync(Guid userId)
        {
            return  await _context.Users.FindAsync(userId);
        }

        //this method is use to  Remove role
        public async Task<ResponseType> DeleteRole(Guid roleId)
        {
            // The transaction makes clearing users' RoleId and deleting the role and its
            // permissions commit together or not at all.
            using var transaction = _context.Database.BeginTransaction();
            try 
            { 
                var getRole = await _context.Roles.Include(r => r.Permissions).FirstOrDefaultAsync(r => r.Id == roleId);
                // Users holding this role are unlinked first by clearing RoleId, so no user is
                // left pointing at the deleted role.
                var getAllUser = await _context.Users.Where(x=>x.RoleId==roleId).ToListAsync();
                if (getAllUser.Count > 0)
                {
                    foreach (var item in getAllUser)
                    {
                        item.RoleId = null;
                    }
                   
                }
                _context.Users.UpdateRange(getAllUser);
                // When the role is not found, 404 is returned before SaveChangesAsync or Commit
                // runs. The cleared RoleIds are not written, and the using statement disposes the
                // uncommitted transaction.
                if (getRole != null)
                {
                    // Permissions are removed explicitly together with the role, so their rows are
                    // deleted in the same save.
                    if (getRole.Permissions.Any())
                        _context.Permissions.RemoveRange(getRole.Permissions);
                  
                    _context.Roles.Remove(getRole);
                    await _context.SaveChangesAsync();
                    transaction.Commit();


                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Role deleted successfully."
                    };
                }
                else
                {
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "Role not found."
                    };
                }
               
            }
            catch (Exception ex)
            {
                // Rolls back whatever the save had written, then reports the exception message as
                // the Title.
                transaction.Rollback();
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }
        }

        //this method is used to get app services
        public async Task<ResponseType> GetAppServices()
        {
            try
            {
                // Only services of the organization type are offered; services of any other type
                // are left out of the list.
                var AppServiceList = await _context.AppServices.Where(x=>x.AppServiceType == Configurations.AppServiceType.organization).ToListAsync();

                if (AppServiceList.Count > 0)
                {
                    var appServiceDtos = AppServiceList.Select(appService => new ViewAppServicesDto
                    {
                        Id = appService.Id,
                        Name = appService.Name
                    }).ToList();

                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Data found.",
                        Data = appServiceDtos
                    };
                }
                else
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "Data not found."
                    };
                }
            }
            catch(Exception ex)
            {
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }
           
            
        }

        /// <summary>
        /// Uses the same account scoping as GetRoles but returns only the id and name of every
        /// matching role, newest first, with no paging or search. It returns 404 when the list is
        /// empty and 500 when the user is missing.
        /// </summary>
        public async Task<ResponseType> ViewRolesForDDL(Guid userId)
        {
            try
            {
                var getUser = await _context.Users.FindAsync(userId);
                var parentId = getUser.ParentId == null ? getUser.Id : getUser.ParentId;
                var getAllRoles = await _context.Roles.Where(u => u.User.Id == parentId || u.User.ParentId == parentId).OrderByDescending(x => x.CreatedAt).Select(r => new ViewRoleDDL { Id = r.Id, RoleName = r.RoleName }).ToListAsync();

                if (getAllRoles.Count > 0)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Data found.",
                        Data = getAllRoles
                    };
                }
                else
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "Data not found."
                    };
                }
            }
            catch (Exception ex)
            {
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }
        }
        /// <summary>
        /// Returns the first role whose name matches exactly, across all accounts, or null when
        /// none matches.
        /// </summary>
        private async Task<Role> GetRoleByNameAsync(string roleName)
        {
            return await _context.Roles.Where(r => r.RoleName == roleName).FirstOrDefaultAsync();
        }
        /// <summary>
        /// Loads every referenced permission in one query, then copies each DTO onto its tracked
        /// entity. If any DTO id has no stored permission, the method returns 404 at once and
        /// SaveChangesAsync never runs. For example, ids {p1, p2} where only p1 exists return 404
        /// and write nothing, although p1 stays modified in the context.
        /// </summary>
        public async Task<ResponseType> UpdatePermissions(List<UpdatePermissionsDto> updatePermissionsDtos)
        {
            try
            {
                // Extract permission IDs from DTOs
                var permissionIds = updatePermissionsDtos.Select(dto => dto.Id).ToList();

                // Fetch permissions that need to be updated
                var permissionsToUpdate = await _context.Permissions
                    .Where(permission => permissionIds.Contains(permission.Id))
                    .ToListAsync();

                // Update permissions
                foreach (var dto in updatePermissionsDtos)
                {
                    var permissionToUpdate = permissionsToUpdate.FirstOrDefault(p => p.Id == dto.Id);
                    if (permissionToUpdate == null)
                    {
                        return new ResponseType
                        {
                            StatusCode = StatusCodes.Status404NotFound,
                            Title = "Data not found."
                        };
                    }
                    // Copies the mapped DTO fields onto the tracked permission, which the context
                    // then writes on save.
                    _mapper.Map(dto, permissionToUpdate);
                }

                // Save changes to the database
                await _context.SaveChangesAsync();

                // Data holds the permission entities as tracked and updated, not DTOs.
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Permissions updated successfully.",
                    Data = permissionsToUpdate
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }
        }

        /// <summary>
        /// Keeps the role's permission rows in line with updateRoleDto.AppServiceIds: it adds rows
        /// that are missing and removes rows no longer listed. Rows that stay keep their flags. For
        /// example, current {A, B} and a request of {B, C} add C as view-only, remove A and leave B
        /// unchanged.
        /// </summary>
        public async Task<ResponseType> UpdateRole(UpdateRoleDto updateRoleDto)
        {
            try
            {
                // Fetch the role to be updated
                var role = await _context.Roles.FindAsync(updateRoleDto.Id);
                // FindAsync returns null for an unknown id, so this line throws and the method
                // returns 500 with the exception message.
                role.RoleName = updateRoleDto.RoleName;
                role.UpdatedAt = DateTime.UtcNow;

                // Update role details
                _context.Roles.Update(role);

                // Get the current permissions associated with the role
                var currentPermissions = await _context.Permissions
                    .Where(c => c.RoleId == role.Id)
                    .Select(p => p.AppServiceId)
                    .ToListAsync();

                // Add new permissions that are not currently assigned
                var appIdsToAdd = updateRoleDto.AppServiceIds.ToList();
                // Except yields distinct ids, so a service id repeated in the request creates a
                // single new permission.
                foreach (var appIdToAdd in appIdsToAdd.Except(currentPermissions))
                {
                    // Only IsView is set; the other flags keep their defaults.
                    var newPermission = new Permission
                    {
                        RoleId = role.Id,
                        AppServiceId = appIdToAdd,
                        IsView = true
                    };
                    _context.Permissions.Add(newPermission);
                }

                // Remove permissions that are no longer associated with the role
                var appIdsToRemove = currentPermissions.Except(updateRoleDto.AppServiceIds).ToList();
                foreach (var appIdToRemove in appIdsToRemove)
                {
                    // Runs one query for each removed service and removes the first matching row;
                    // the null check skips a row that no longer exists.
                    var permissionToRemove = await _context.Permissions
                        .FirstOrDefaultAsync(p => p.RoleId == role.Id && p.AppServiceId == appIdToRemove);
                    if (permissionToRemove != null)
                    {
                        _context.Permissions.Remove(permissionToRemove);
                    }
                }

                // Save changes to the database
                await _context.SaveChangesAsync();

                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Role updated successfully."
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }
        }
    }
}

/*
 * Declares role management for a user: creating, listing, updating and deleting roles, changing
 * their permissions, and listing app services.
 */
using DataLayer.Dtos.PermissionsDto;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.RoleDto.UpdateRoleDto;
using DataLayer.Utils;
using GarsaLia.Models;

namespace DataLayer.Repository.AdminRepo.AdminRoleRepo
{
    public interface IAdminRoleRepository
    {
        Task<ResponseType> CreateRole(CreateRoleDto createRoleDto, Guid userId);
        Task<ResponseType> GetAppServices();
        /// <summary>
        /// pageNo counts from 0; roleName null means no filter.
        /// </summary>
        Task<ResponseType> GetRoles(int pageNo, int pageSize, Guid userId, string roleName);
        /// <summary>
        /// Unlike the profile repository's version, declared as returning a non-nullable User.
        /// </summary>
        Task<User> GetUserAsync(Guid userId);
        Task<ResponseType> DeleteRole(Guid roleId);
        /// <summary>
        /// Takes a list so that several permissions change in one call.
        /// </summary>
        Task<ResponseType> UpdatePermissions(List<UpdatePermissionsDto> updatePermissionsDtos);
        Task<ResponseType> UpdateRole(UpdateRoleDto updateRoleDto);
        /// <summary>
        /// Returns the user's roles without paging, unlike GetRoles.
        /// </summary>
        Task<ResponseType> ViewRolesForDDL(Guid userId);
    }
}

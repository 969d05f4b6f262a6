/*
 * Declares role management: creating, listing, updating and deleting roles, ViewRolesForDDL,
 * reading app services and updating permissions as a list. Every call answers with ResponseType
 * except GetUserAsync, which gives the User or null.
 */
using DataLayer.Dtos.PermissionsDto;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.RoleDto.UpdateRoleDto;
using DataLayer.Utils;
using GarsaLia.Models;

namespace DataLayer.Repository.RoleRepo
{
    public interface IRoleRepository
    {
        Task<ResponseType> CreateRole(CreateRoleDto createRoleDto, Guid userId);
        /// <summary>
        /// pageNo counts from 0; roleName null means no filter.
        /// </summary>
        Task<ResponseType> GetRoles(int pageNo, int pageSize, Guid userId, string roleName);
        Task<User?> GetUserAsync(Guid userId);
        Task<ResponseType> DeleteRole(Guid roleId);
        Task<ResponseType> GetAppServices();
        Task<ResponseType> ViewRolesForDDL(Guid userId);
        Task<ResponseType> UpdatePermissions(List<UpdatePermissionsDto> updatePermissionsDtos);
        Task<ResponseType> UpdateRole(UpdateRoleDto updateRoleDto);
    }
}

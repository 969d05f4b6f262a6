/*
 * Contract for staff management: adding, listing, updating and deleting staff, loading a user and
 * resending email. Most calls return the shared ResponseType.
 */
using DataLayer.Dtos.StaffDto;
using DataLayer.Utils;
using GarsaLia.Models;

namespace DataLayer.Repository.StaffRepo
{
    public interface IStaffRepository
    {
        Task<ResponseType> AddStaff(AddStaffDto addStaffDto, Guid userId);
        /// <summary>
        /// Paging uses pageNo and pageSize, and role and status default to null, so callers may
        /// leave them out.
        /// </summary>
        Task<ResponseType> ViewStaff(int pageNo, int pageSize, Guid userId , string name, string email, string phone,string? role = null, int? status = null);

        Task<ResponseType> DeleteStaff(Guid staffId);
        Task<ResponseType> UpdateStaff(UpdateStaffDto updateStaffDto);


        /// <summary>
        /// Unlike the other members, this one returns the User entity itself rather than a
        /// ResponseType.
        /// </summary>
        Task<User> GetUserAsync(Guid userId);

        Task<ResponseType> ResendEmail(Guid userId);

    }
}

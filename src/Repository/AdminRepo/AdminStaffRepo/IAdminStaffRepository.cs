/*
 * Declares staff management: adding, updating, deleting and paged listing of staff, plus sending
 * an email to a staff member.
 */
using DataLayer.Dtos.StaffDto;
using DataLayer.Utils;
using GarsaLia.Models;

namespace DataLayer.Repository.AdminRepo.AdminStaffRepo
{
    public interface IAdminStaffRepository
    {
        Task<ResponseType> AddStaff(AddStaffDto addStaffDto, Guid userId);
        /// <summary>
        /// Returns a bool, not a ResponseType.
        /// </summary>
        Task<bool> sendEmail(string receiverName, string email, string token, string senderName, string? roleName);
        Task<ResponseType> DeleteStaff(Guid staffId);
        Task<ResponseType> UpdateStaff(UpdateStaffDto updateStaffDto);
        Task<User> GetUserAsync(Guid userId);
        /// <summary>
        /// Paging parameters come first; name, email and phone filter the list.
        /// </summary>
        Task<ResponseType> ViewAllStaff(int pageNo, int pageSize, Guid userId, string name, string email, string phone);
    }
}

using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.Dtos.Dashboard;
using DataLayer.Utils;

namespace DataLayer.Repository.AdminRepo.AdminDashboardRepo
{
    public interface IAdminDashboardRepository
    {
        /// <summary>
        /// type: daily, weekly, monthly, quarterly, yearly (rolling), yesterday, lastweek,
        /// lastmonth, lastquarter, lastyear (calendar), custom (from/to); organization limits the
        /// file counts to one organization.
        /// </summary>
        Task<ResponseType> DashboardStats(string? type = null, DateTime? from = null, DateTime? to = null, Guid? organization = null);
        Task<ViewDashboardStats> GetDashboardStats(string? type = null, DateTime? from = null, DateTime? to = null, Guid? organization = null);
        Task<GlobalDashboardDto> DownloadFileCountsCsv(string? type, DateTime? from, DateTime? to, Guid? organizationId);
        Task<List<FirmDto>> GetAllOrganizations();
    }
}

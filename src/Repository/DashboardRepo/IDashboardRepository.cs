using DataLayer.Dtos.Dashboard;
using DataLayer.Utils;

namespace DataLayer.Repository.DashboardRepo
{
    public interface IDashboardRepository
    {
        /// <summary>
        /// Status 200 with the dashboard of the user's organisation as Data[0]; 500 with the error's
        /// message when any part fails.
        /// </summary>
        Task<ResponseType> DashboardStats(string type, DateTime? from, DateTime? to, Guid? userId);
        /// <summary>
        /// Throws when any part fails.
        /// </summary>
        Task<GlobalDashboardDto> GetDashboardStats(string type, DateTime? from, DateTime? to, Guid? userId);
        Task<GlobalDashboardDto> DownloadFileCountsCsv(string type, DateTime? from, DateTime? to, Guid? userId);

        Task<GlobalDashboardDto> GetBrandDashboardAsync(Guid brandId);
        Task<GlobalDashboardDto> GetShopDashboardAsync(Guid shopId);
        Task<List<MonthlyReportDto>> GetShopMonthlyReportAsync(Guid parentId, DateTime? from, DateTime? to, string? type);

        Task<List<MonthlyReportDto>> GetMonthlyReport(Guid parentId, string type, DateTime? from, DateTime? to);

        Task<List<QualificationDto>> GetQualificationBreakDown(Guid parentId, DateTime? from, DateTime? to, string type);
        Task<List<MonthlyReportDto>> GetMonthlyReport();

        Task<List<QualificationDto>> GetProfitModelDashboardCounts(Guid parentId, string type, DateTime? from, DateTime? to);
    }
}

using DataLayer.Dtos.Dashboard;
using DataLayer.Utils;

namespace DataLayer.Repository.DashboardRepo
{
    public interface IDashboardRepository
    {
        /// <summary>
        /// Always status 200; the dashboard of the user's organisation is Data[0].
        /// </summary>
        Task<ResponseType> DashboardStats(string type, DateTime? from, DateTime? to, Guid? userId);
        /// <summary>
        /// An empty dashboard when any part fails.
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

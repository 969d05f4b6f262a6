using DataLayer.Dtos.AdminDtos.Earnings;
using DataLayer.Dtos.Dashboard;
using GarsaLia.Configurations;

namespace DataLayer.Repository.AdminRepo.AdminDashboardRepo
{
    public partial class AdminDashboardRepository : IAdminDashboardRepository
    {
        /// <summary>
        /// Sum of the amounts of paid payments created in the period named by type.
        /// </summary>
        private ViewRevenueStats GetRevenueStats(string? type = null, DateTime? from = null, DateTime? to = null)
        {
            var (start, end) = GetPeriodRange(type, from, to);
            var payments = _context.Payments.Where(p => p.Status == PaymentStatuses.Paid
                && (start == null || p.CreatedAt >= start) && (end == null || p.CreatedAt <= end));
            return new ViewRevenueStats { TotalRevenue = payments.Sum(p => p.Amount), PaymentsCount = payments.Count() };
        }

        /// <summary>
        /// Reports uploaded, cases created and cases finalized in the period, counted as the
        /// organisation dashboard counts them (non-avoided reports under the organisation's police
        /// templates), for one organization or, when it is null, for all of them.
        /// </summary>
        private GlobalDashboardDto GetFilesCountStats(string? type, DateTime? from, DateTime? to, Guid? organization)
        {
            var (start, end) = GetPeriodRange(type, from, to);
            var reports = _context.Reports.Where(r => (organization == null || r.PoliceTemplate!.UserId == organization)
                && (r.IsAvoided == false || r.IsAvoided == null));
            var cases = reports.SelectMany(r => r.Cases);
            return new GlobalDashboardDto
            {
                MonthlyReportDetail = new MonthlyReportDetailDto
                {
                    UploadedFilesCount = reports.Count(r => (start == null || r.CreatedAt >= start) && (end == null || r.CreatedAt <= end)),
                    ReportedCasesCount = cases.Count(c => (start == null || c.CreatedAt >= start) && (end == null || c.CreatedAt <= end)),
                    FinalizedDocumnetsCount = cases.Count(c => c.FinalizedDate != null
                        && (start == null || c.FinalizedDate >= start) && (end == null || c.FinalizedDate <= end)),
                }
            };
        }

        /// <summary>
        /// The period the other parts of this class use for type (case-insensitive): daily,
        /// weekly, monthly, quarterly and yearly run 1, 7, 30, 90 and 365 days back from now;
        /// yesterday, lastweek (Monday to Sunday), lastmonth, lastquarter and lastyear are whole
        /// UTC calendar periods; custom is from..to. A null bound leaves that side open, so a null
        /// or unknown type means all time.
        /// </summary>
        private static (DateTime? Start, DateTime? End) GetPeriodRange(string? type, DateTime? from, DateTime? to)
        {
            var now = DateTime.UtcNow;
            var today = now.Date;
            var monthStart = new DateTime(today.Year, today.Month, 1);
            var quarterStart = new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1);
            var lastSunday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 1);
            return type?.ToLower() switch
            {
                "daily" => (now.AddDays(-1), now),
                "weekly" => (now.AddDays(-7), now),
                "monthly" => (now.AddDays(-30), now),
                "quarterly" => (now.AddDays(-90), now),
                "yearly" => (now.AddDays(-365), now),
                "yesterday" => (today.AddDays(-1), today.AddTicks(-1)),
                "lastweek" => (lastSunday.AddDays(-6), lastSunday.AddDays(1).AddTicks(-1)),
                "lastmonth" => (monthStart.AddMonths(-1), monthStart.AddTicks(-1)),
                "lastquarter" => (quarterStart.AddMonths(-3), quarterStart.AddTicks(-1)),
                "lastyear" => (new DateTime(today.Year - 1, 1, 1), new DateTime(today.Year, 1, 1).AddTicks(-1)),
                "custom" => (from, to),
                _ => (null, null),
            };
        }
    }
}

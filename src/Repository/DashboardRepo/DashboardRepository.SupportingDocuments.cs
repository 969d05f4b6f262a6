/*
 * Counts the active supporting documents of one parent organization by document type display name,
 * for three roles recorded on each document, and turns each count list into percentage shares.
 * DownloadFileCountsCsv resolves the parent id from a user and passes it to GetFilesCountStats,
 * which runs three nearly identical queries. Each query joins documents to Contacts on one role's
 * id, keeps contacts of one platform under the same parent, and joins DocumentTypes for the name.
 * It then applies the date window, and grouping and counting run in the database. Shares are
 * computed in memory from the returned lists.
 */
using DataLayer.Dtos.Dashboard;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using GarsaLia.Models.PrmsUtilityDbModels;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DataLayer.Repository.DashboardRepo
{
    public partial class DashboardRepository : IDashboardRepository
    {
        /// <summary>
        /// The date window has a lower and an upper part. A given from replaces the lower bound
        /// that type would pick, and a given to adds an upper bound. Without to, the named types
        /// add no upper bound, so from plus "Today" means from onward with no end. Any other type
        /// string, null included, means this calendar year up to the end of today when from is
        /// absent, or from up to the end of today when it is given.
        /// </summary>
        private async Task<GlobalDashboardDto> GetFilesCountStats(string type, DateTime? from, DateTime? to, Guid parentId)
        {
            // All period bounds come from the server's local clock via DateTime.Now, so they
            // follow its time zone.
            var today = DateTime.Now.Date;

            // Weeks start on Monday: DayOfWeek is 0 for Sunday, so (0 + 6) % 7 = 6 steps back to
            // Monday, and Wednesday (3) gives 9 % 7 = 2.
            var currentWeekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            var currentMonthStart = new DateTime(today.Year, today.Month, 1);
            // Integer division maps any month to its quarter's first month: August (8) gives ((8 -
            // 1) / 3) * 3 + 1 = 2 * 3 + 1 = 7, so July 1.
            var currentQuarterStart = new DateTime(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1);
            // This end and the other *End dates are the last tick of their last day, so the "<="
            // comparisons against them take the whole of that day, as the "<" bounds used for the
            // current week and month do.
            var currentQuarterEnd = currentQuarterStart.AddMonths(3).AddTicks(-1);
            var currentYearStart = new DateTime(today.Year, 1, 1);
            var currentYearEnd = currentYearStart.AddYears(1).AddTicks(-1);

            // Only its Day, Month and Year are compared, so the time part does not matter.
            var yesterdayStart = DateTime.Now.Date.AddDays(-1);

            var lastWeekStartDate = currentWeekStart.AddDays(-7);
            // Last week runs from the Monday before this week's Monday up to one tick before this
            // week starts.
            var lastWeekEndDate = currentWeekStart.AddTicks(-1);

            var previousMonthStartDate = currentMonthStart.AddMonths(-1);
            // In January, AddMonths(-1) rolls back into December of the previous year, and the end
            // falls on December 31.
            var previousMonthEndDate = currentMonthStart.AddTicks(-1);
            

            // In January, the current quarter starts on January 1, so this gives October 1 of last
            // year, ending on its December 31.
            var previousQuarterStart = currentQuarterStart.AddMonths(-3);
            var previousQuarterEnd = previousQuarterStart.AddMonths(3).AddTicks(-1);

            var last_Year_StartDate = new DateTime(today.Year - 1, 1, 1);
            var last_Year_EndDate = currentYearStart.AddTicks(-1);
            // It is used only as the default upper bound for unnamed types when to is absent.
            var todayEnd = DateTime.Now.Date.AddDays(1).AddTicks(-1);


           
           

            // Join with Contacts and DocumentTypes to get the relevant data
            var consultantCounts = await _context.SupportingDocuments.AsNoTracking().Where(sd => sd.IsActive == true && sd.Project.ParentId == parentId)
                        .Join(_context.Contacts.AsNoTracking(), p => p.ConsultantId, cp => cp.Identity, (p, cp) => new { cp.Plateform, p.DocType, p.InputDate, cp.ParentId })
                        .Where(p => p.Plateform == "SUSTAINABILITY" && p.ParentId == parentId)
                        .Join(_context.DocumentTypes.AsNoTracking(), p => p.DocType, cp => cp.Id, (p, cp) => new { cp.DisplayName, p.InputDate })
                        .Where(p =>
            (from.HasValue ? p.InputDate >= from.Value : (
                type == "Today" ? p.InputDate.Day == today.Day && p.InputDate.Month == today.Month && p.InputDate.Year == today.Year :
                type == "Yesterday" ? p.InputDate.Day == yesterdayStart.Day && p.InputDate.Month == yesterdayStart.Month && p.InputDate.Year == yesterdayStart.Year :
                type == "Current_Week" ? p.InputDate >= currentWeekStart && p.InputDate < currentWeekStart.AddDays(7) :
                type == "Last_Week" ? p.InputDate >= lastWeekStartDate && p.InputDate <= lastWeekEndDate :
                type == "Current_Month" ? p.InputDate >= currentMonthStart && p.InputDate < currentMonthStart.AddMonths(1) :
                type == "Previous_Month" ? p.InputDate >= previousMonthStartDate && p.InputDate <= previousMonthEndDate :
                type == "Current_Quarter" ? p.InputDate >= currentQuarterStart && p.InputDate <= currentQuarterEnd :
                type == "Previous_Quarter" ? p.InputDate >= previousQuarterStart && p.InputDate <= previousQuarterEnd :
                type == "Current_Year" ? p.InputDate >= currentYearStart && p.InputDate <= currentYearEnd :
                type == "Last_Year" ? p.InputDate >= last_Year_StartDate && p.InputDate <= last_Year_EndDate :
                type == "All_Time" ? true :
                p.InputDate.Year == today.Year
            )) &&
            (to.HasValue ? p.InputDate <= to.Value :
                (type == "Today" || type == "Yesterday" || type == "Current_Week" || type == "Last_Week" ||
                 type == "Current_Month" || type == "Previous_Month" || type == "Current_Quarter" ||
                 type == "Previous_Quarter" || type == "Current_Year" || type == "All_Time" || type == "Last_Year") ? true : p.InputDate <= todayEnd
            )
        )

                        .GroupBy(p => p.DisplayName)
                        .Select(g => new { DocTypeDisplayName = g.Key, Count = g.Count() })
                        .ToListAsync();

            // This is a deferred LINQ query over the in-memory list. It is evaluated when
            // enumerated, and the Sum is recomputed for each element. The display names are
            // dropped, so each share is identified only by its place in the descending order. An
            // empty list yields no elements, so the division never sees a zero total, because
            // every group counts at least 1. Counts 3 and 1 give 75.00 and 25.00. Rounding to two
            // places can leave the total short of 100: three counts of 1 give 33.33 each.
            var consultantShares = from p in consultantCounts
                          orderby p.Count descending
                          select Math.Round((Decimal)p.Count * 100 / consultantCounts.Sum(p => p.Count), 2);
            // This query matches the consultant query except that it joins on
            // SustProgressOfficerId.
            var sustainabilityOfficerCounts = await _context.SupportingDocuments.AsNoTracking().Where(sd => sd.IsActive == true && sd.Project.ParentId == parentId)
                        .Join(_context.Contacts.AsNoTracking(), p => p.SustProgressOfficerId, cp => cp.Identity, (p, cp) => new { cp.Plateform, p.DocType, p.InputDate, cp.ParentId })
                        .Where(p => p.Plateform == "SUSTAINABILITY" && p.ParentId == parentId)
                        .Join(_context.DocumentTypes.AsNoTracking(), p => p.DocType, cp => cp.Id, (p, cp) => new { cp.DisplayName, p.InputDate })
                        .Where(p =>
            (from.HasValue ? p.InputDate >= from.Value : (
                type == "Today" ? p.InputDate.Day == today.Day && p.InputDate.Month == today.Month && p.InputDate.Year == today.Year :
                type == "Yesterday" ? p.InputDate.Day == yesterdayStart.Day && p.InputDate.Month == yesterdayStart.Month && p.InputDate.Year == yesterdayStart.Year :
                type == "Current_Week" ? p.InputDate >= currentWeekStart && p.InputDate < currentWeekStart.AddDays(7) :
                type == "Last_Week" ? p.InputDate >= lastWeekStartDate && p.InputDate <= lastWeekEndDate :
                type == "Current_Month" ? p.InputDate >= currentMonthStart && p.InputDate < currentMonthStart.AddMonths(1) :
                type == "Previous_Month" ? p.InputDate >= previousMonthStartDate && p.InputDate <= previousMonthEndDate :
                type == "Current_Quarter" ? p.InputDate >= currentQuarterStart && p.InputDate <= currentQuarterEnd :
                type == "Previous_Quarter" ? p.InputDate >= previousQuarterStart && p.InputDate <= previousQuarterEnd :
                type == "Current_Year" ? p.InputDate >= currentYearStart && p.InputDate <= currentYearEnd :
                type == "Last_Year" ? p.InputDate >= last_Year_StartDate && p.InputDate <= last_Year_EndDate :
                type == "All_Time" ? true :
                p.InputDate.Year == today.Year
            )) &&
            (to.HasValue ? p.InputDate <= to.Value :
                (type == "Today" || type == "Yesterday" || type == "Current_Week" || type == "Last_Week" ||
                 type == "Current_Month" || type == "Previous_Month" || type == "Current_Quarter" ||
                 type == "Previous_Quarter" || type == "Current_Year" || type == "All_Time" || type == "Last_Year") ? true : p.InputDate <= todayEnd
            )
        )
                        .GroupBy(p => p.DisplayName)
                        .Select(g => new { DocTypeDisplayName = g.Key, Count = g.Count() })
                        .ToListAsync();

            // This works like the consultant shares, from the sustainability officer counts.
            var sustainabilityOfficerShares = from p in sustainabilityOfficerCounts
                          orderby p.Count descending
                          select Math.Round((Decimal)p.Count * 100 / sustainabilityOfficerCounts.Sum(p => p.Count), 2);

            // This query joins on AccountProgressOfficerId and keeps only contacts whose platform
            // is "ACCOUNTANT" rather than "SUSTAINABILITY".
            var accountingOfficerCounts = await _context.SupportingDocuments.AsNoTracking().Where(sd => sd.IsActive == true && sd.Project.ParentId == parentId)
                        .Join(_context.Contacts.AsNoTracking(), p => p.AccountProgressOfficerId, cp => cp.Identity, (p, cp) => new { cp.Plateform, p.DocType, p.InputDate, cp.ParentId })
                        .Where(p => p.Plateform == "ACCOUNTANT" && p.ParentId == parentId)
                        .Join(_context.DocumentTypes.AsNoTracking(), p => p.DocType, cp => cp.Id, (p, cp) => new { cp.DisplayName, p.InputDate })
                        .Where(p =>
            (from.HasValue ? p.InputDate >= from.Value : (
                type == "Today" ? p.InputDate.Day == today.Day && p.InputDate.Month == today.Month && p.InputDate.Year == today.Year :
                type == "Yesterday" ? p.InputDate.Day == yesterdayStart.Day && p.InputDate.Month == yesterdayStart.Month && p.InputDate.Year == yesterdayStart.Year :
                type == "Current_Week" ? p.InputDate >= currentWeekStart && p.InputDate < currentWeekStart.AddDays(7) :
                type == "Last_Week" ? p.InputDate >= lastWeekStartDate && p.InputDate <= lastWeekEndDate :
                type == "Current_Month" ? p.InputDate >= currentMonthStart && p.InputDate < currentMonthStart.AddMonths(1) :
                type == "Previous_Month" ? p.InputDate >= previousMonthStartDate && p.InputDate <= previousMonthEndDate :
                type == "Current_Quarter" ? p.InputDate >= currentQuarterStart && p.InputDate <= currentQuarterEnd :
                type == "Previous_Quarter" ? p.InputDate >= previousQuarterStart && p.InputDate <= previousQuarterEnd :
                type == "Current_Year" ? p.InputDate >= currentYearStart && p.InputDate <= currentYearEnd :
                type == "Last_Year" ? p.InputDate >= last_Year_StartDate && p.InputDate <= last_Year_EndDate :
                type == "All_Time" ? true :
                p.InputDate.Year == today.Year
            )) &&
            (to.HasValue ? p.InputDate <= to.Value :
                (type == "Today" || type == "Yesterday" || type == "Current_Week" || type == "Last_Week" ||
                 type == "Current_Month" || type == "Previous_Month" || type == "Current_Quarter" ||
                 type == "Previous_Quarter" || type == "Current_Year" || type == "All_Time" || type == "Last_Year") ? true : p.InputDate <= todayEnd
            )
        )


                        .GroupBy(p => p.DisplayName)
                        .Select(g => new { DocTypeDisplayName = g.Key, Count = g.Count() })
                        .ToListAsync();

            // This works like the consultant shares, from the accounting officer counts.
            var accountingOfficerShares = from p in accountingOfficerCounts
                          orderby p.Count descending
                          select Math.Round((Decimal)p.Count * 100 / accountingOfficerCounts.Sum(p => p.Count), 2);



            // The consultant, sustainability officer and accounting officer shares go into
            // AcceptedDocuments, PendingDocuments and RejectedDocuments, in that order.
            return new GlobalDashboardDto { AcceptedDocuments = consultantShares, PendingDocuments = sustainabilityOfficerShares, RejectedDocuments = accountingOfficerShares };

        }
        /// <summary>
        /// The user must exist, because its ParentId or Id is read straight after the lookup.
        /// </summary>
        public async Task<GlobalDashboardDto> DownloadFileCountsCsv(string type, DateTime? from, DateTime? to, Guid? userId)
        {
            var user = await _context.Users.FindAsync(userId);
            // A user without a parent is treated as the parent itself, so its own id scopes both
            // the projects and the contacts.
            var parentId = user.ParentId ?? user.Id;
            return await GetFilesCountStats(type, from, to, parentId);
        }
    }
}

/*
 * Counts organization-role users per country for a chosen dashboard period, as one part of the
 * partial AdminDashboardRepository class. A single private method turns the period type into a
 * date window, keeps users whose CreatedAt falls inside it, groups them by Country and returns one
 * ViewCountryStats per group, so only countries with at least one user in the window appear.
 * Rolling periods are measured back from the current UTC time. Calendar periods such as
 * "yesterday" or "lastweek" compare only the date part of CreatedAt against whole-day bounds taken
 * from today's UTC date.
 */
using DataLayer.Dtos.AdminDtos.DashboardDto;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.Repository.AdminRepo.AdminDashboardRepo
{
    public partial class AdminDashboardRepository : IAdminDashboardRepository
    {
        /// <summary>
        /// Each branch runs its query at once through ToList, so the caller gets a filled list.
        /// Type strings are matched exactly as written in the case labels, and an unrecognised type
        /// yields null.
        /// </summary>
        private List<ViewCountryStats> GetCountryStats(string type = null, DateTime? from = null, DateTime? to = null)
        {
            // Users with no role are excluded before the role name is read, and only users whose
            // role is named organization are counted.
            var query = _context.Users.Where(x => x.userRole != null && x.userRole.Name == "organization");
            // Adding a day, removing one tick and taking Date again lands back on today's
            // midnight, so today is the current UTC date with no time part.
            var today = DateTime.UtcNow.Date.AddDays(1).AddTicks(-1).Date;
            List<ViewCountryStats> viewCountryStats;
            switch (type)
            {
                // A missing type is handled the same way as daily.
                case null:
                case "daily":
                    // Rolling window covering the last 24 hours up to now. The weekly, monthly,
                    // quarterly and yearly branches below use 7, 30, 90 and 365 days rather than
                    // calendar periods.
                    viewCountryStats = query.Where(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-1) && x.CreatedAt <= DateTime.UtcNow)
                                    .GroupBy(user => user.Country)
                                    .Select(group => new ViewCountryStats
                                    {
                                        Country = group.Key,
                                        UserCount = group.Count()
                                    })
                                    .ToList();
                    break;

                case "weekly":
                    viewCountryStats = query.Where(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-7) && x.CreatedAt <= DateTime.UtcNow)
                                    .GroupBy(user => user.Country)
                                    .Select(group => new ViewCountryStats
                                    {
                                        Country = group.Key,
                                        UserCount = group.Count()
                                    })
                                    .ToList();
                    break;

                case "monthly":
                    viewCountryStats = query.Where(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-30) && x.CreatedAt <= DateTime.UtcNow)
                                .GroupBy(user => user.Country)
                                .Select(group => new ViewCountryStats
                                {
                                    Country = group.Key,
                                    UserCount = group.Count()
                                })
                                .ToList();
                    break;

                case "quarterly":
                    viewCountryStats = query.Where(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-90) && x.CreatedAt <= DateTime.UtcNow)
                                .GroupBy(user => user.Country)
                                .Select(group => new ViewCountryStats
                                {
                                    Country = group.Key,
                                    UserCount = group.Count()
                                })
                                .ToList();
                    break;

                case "yearly":
                    viewCountryStats = query.Where(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-365) && x.CreatedAt <= DateTime.UtcNow)
                                .GroupBy(user => user.Country)
                                .Select(group => new ViewCountryStats
                                {
                                    Country = group.Key,
                                    UserCount = group.Count()
                                })
                                .ToList();
                    break;

                case "yesterday":
                    // Only the date part of CreatedAt is compared, so a user created at any time
                    // on the previous UTC day is counted.
                    var yesterdayStart = DateTime.UtcNow.Date.AddDays(-1).Date;
                    viewCountryStats = query.Where(x => x.CreatedAt.Date == yesterdayStart)
                                .GroupBy(user => user.Country)
                                .Select(group => new ViewCountryStats
                                {
                                    Country = group.Key,
                                    UserCount = group.Count()
                                })
                                .ToList();
                    break;

                case "lastweek":
                    // (DayOfWeek + 6) % 7 gives the days since Monday, with Monday 0 and Sunday 6.
                    // On a Wednesday that is 2, so the start is today minus 9 days, the Monday of
                    // the previous week.
                    var lastWeekStartDate = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 7);
                    // On the same Wednesday the end is today minus 3 days, the Sunday before this
                    // week's Monday, which gives a full Monday-to-Sunday week with both ends
                    // inclusive.
                    var lastWeekEndDate = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 1);
                    viewCountryStats = query.Where(x =>
                                    x.CreatedAt.Date >= lastWeekStartDate && x.CreatedAt.Date <= lastWeekEndDate)
                                    .GroupBy(user => user.Country)
                                    .Select(group => new ViewCountryStats
                                    {
                                        Country = group.Key,
                                        UserCount = group.Count()
                                    })
                                    .ToList();
                    break;

                case "lastmonth":
                    // In January, AddMonths(-1) rolls back to December of the previous year. The
                    // end is the day before the first of the current month, so month lengths and
                    // leap years need no special handling.
                    var previousMonthStartDate = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
                    var previousMonthEndDate = new DateTime(today.Year, today.Month, 1).AddDays(-1);
                    viewCountryStats = query.Where(x => x.CreatedAt.Date >= previousMonthStartDate && x.CreatedAt.Date <= previousMonthEndDate)
                                .GroupBy(user => user.Country)
                                .Select(group => new ViewCountryStats
                                {
                                    Country = group.Key,
                                    UserCount = group.Count()
                                })
                                .ToList();
                    break;

                case "lastquarter":
                    // Quarters run from 1 to 4: months 1-3 give 1, months 4-6 give 2, and so on.
                    int currentQuarter = (today.Month - 1) / 3 + 1;
                    int startYear = today.Year;
                    // This is the first month of the previous quarter. For example, in month 8 the
                    // quarter is 3 and the start month is 4.
                    int startMonth = (currentQuarter - 2) * 3 + 1;
                    // In the first quarter the formula gives -2, so it wraps to month 10 of the
                    // previous year.
                    if (startMonth <= 0)
                    {
                        startMonth += 12;
                        startYear -= 1;
                    }
                    DateTime previousQuarterStart = new DateTime(startYear, startMonth, 1, 0, 0, 0, DateTimeKind.Utc);
                    // The end is the last tick before the next quarter begins. Because
                    // CreatedAt.Date is compared against it, the last day of the quarter is fully
                    // included.
                    var previousQuarterEnd = previousQuarterStart.AddMonths(3).AddTicks(-1);
                    viewCountryStats = query.Where(x => x.CreatedAt.Date >= previousQuarterStart && x.CreatedAt.Date <= previousQuarterEnd)
                                .GroupBy(user => user.Country)
                                .Select(group => new ViewCountryStats
                                {
                                    Country = group.Key,
                                    UserCount = group.Count()
                                })
                                .ToList();
                    break;

                case "lastyear":
                    // Covers the whole previous calendar year, with both bounds inclusive by date.
                    var last_Year_StartDate = new DateTime(today.Year - 1, 1, 1);
                    var last_Year_EndDate = new DateTime(today.Year - 1, 12, 31);
                    viewCountryStats = query.Where(x => x.CreatedAt.Date >= last_Year_StartDate && x.CreatedAt.Date <= last_Year_EndDate )
                                .GroupBy(user => user.Country)
                                .Select(group => new ViewCountryStats
                                {
                                    Country = group.Key,
                                    UserCount = group.Count()
                                })
                                .ToList();
                    break;

                case "custom":
                    // Both custom bounds are inclusive and are compared against the full CreatedAt
                    // timestamp, not only its date.
                    viewCountryStats = query.Where(x => x.CreatedAt >= from && x.CreatedAt <= to)
                                .GroupBy(user => user.Country)
                                .Select(group => new ViewCountryStats
                                {
                                    Country = group.Key,
                                    UserCount = group.Count()
                                })
                                .ToList();
                    break;

                default:
                    // Unknown types leave the result null, which the dashboard DTO describes as an
                    // unfilled countryStats section.
                    viewCountryStats = null;
                    break;
            }
            return viewCountryStats;
        }
    }
}

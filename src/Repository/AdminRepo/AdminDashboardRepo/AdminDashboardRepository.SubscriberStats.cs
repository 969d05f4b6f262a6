/*
 * Builds per-subscriber activity figures for the admin dashboard, covering users whose role is
 * named "organization". For a chosen period it takes up to ten of the newest such users and, for
 * each one, counts the police templates, cover templates, marketing library entries and finalized
 * cases created in that period. A single private method does all of the work by switching on a
 * lowercased period keyword. Each projecting branch repeats the same ViewSubscriberStats
 * projection with its own date test, so any change to that shape has to be made in every branch.
 * Rolling keywords measure back from the current UTC time, calendar keywords compare whole UTC
 * dates against fixed boundaries, and "custom" uses the caller's own bounds.
 */
using DataLayer.Dtos.AdminDtos.DashboardDto;
using GarsaLia.Configurations;
using GarsaLia.Models;
using Microsoft.EntityFrameworkCore;
using Stripe;

namespace DataLayer.Repository.AdminRepo.AdminDashboardRepo
{
    public partial class AdminDashboardRepository : IAdminDashboardRepository
    {

        /// <summary>
        /// The type keyword picks the period, and from and to are read only by the "custom" branch.
        /// The result is ordered newest user first and holds at most ten entries, or is null for a
        /// keyword that matches no case. The same period filters both which users appear and what
        /// is counted for each of them, so a user created before the period is left out even if
        /// they created items within it.
        /// </summary>
        private List<ViewSubscriberStats> GetSubscriberStats(string type = null, DateTime? from = null, DateTime? to = null)
        {
            // Each period below filters these users first and then takes the ten newest within
            // it. The query stays deferred until ToList in the chosen case.
            var users = _context.Users.Where(x => x.userRole != null && x.userRole.Name == "organization").OrderByDescending(x => x.CreatedAt);

            // Today's UTC date is taken once here, but only the calendar branches lastweek,
            // lastmonth, lastquarter and lastyear read it. The branches for other keywords ignore
            // it.
            var today = DateTime.UtcNow.Date;

            // A null keyword stays null through the null-conditional and reaches the null case.
            // Any other value is lowercased, so "Weekly" and "weekly" pick the same branch, while
            // an empty string falls through to default.
            switch (type?.ToLower())
            {
                // A null keyword means all time: no date test applies, either to the users or to
                // any of the counts.
                case null:
                    // Finalized cases are reached only through this user's police templates, their
                    // reports and those reports' cases. Cover templates and marketing libraries
                    // never add to that count.
                    return users.Take(10).Select(user => new ViewSubscriberStats()
                    {
                        FirstName = user.FirstName,
                        LastName = user.LastName,

                        // All-time counts
                        PoliceTemplateCount = user.policeTemplates.Count(),
                        CoverTemplateCount = user.CoverTempates.Count(),
                        MarketingLibraryCount = user.MarketingLibraries.Count(),

                        // All finalized documents
                        FinalizedDocumentsCount = user.policeTemplates
                            .SelectMany(pt => pt.Reports)
                            .SelectMany(x => x.Cases)
                            .Count(c => c.Status == CaseStatuses.Finalized),
                    }).ToList();

                // This is a rolling window of the last 24 hours up to now, with both ends
                // inclusive, and not the current calendar day. The same test is applied separately
                // to the user, to each kind of template and to each case.
                case "daily":
                    // Finalized cases are filtered by the case's own CreatedAt and its current
                    // Status. A case created today under a template from last year therefore still
                    // counts here, even though that template itself is excluded from
                    // PoliceTemplateCount.
                    return users.Where(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-1) && x.CreatedAt <= DateTime.UtcNow).Take(10).Select(user => new ViewSubscriberStats()
                    {
                        FirstName = user.FirstName,
                        LastName = user.LastName,

                        // Filter counts by daily range
                        PoliceTemplateCount = user.policeTemplates.Count(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-1) && x.CreatedAt <= DateTime.UtcNow),
                        CoverTemplateCount = user.CoverTempates.Count(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-1) && x.CreatedAt <= DateTime.UtcNow),
                        MarketingLibraryCount = user.MarketingLibraries.Count(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-1) && x.CreatedAt <= DateTime.UtcNow),

                        // Documents finalized within the daily range
                        FinalizedDocumentsCount = user.policeTemplates
                            .SelectMany(pt => pt.Reports)
                            .SelectMany(x => x.Cases)
                            .Count(c => c.Status == CaseStatuses.Finalized && c.CreatedAt >= DateTime.UtcNow.AddDays(-1) && c.CreatedAt <= DateTime.UtcNow),
                    }).ToList();

                // Seven times 24 hours back from now, so the window does not follow calendar
                // weeks. The "lastweek" branch below is the one that uses Monday to Sunday
                // boundaries.
                case "weekly":
                    return users.Where(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-7) && x.CreatedAt <= DateTime.UtcNow).Take(10).Select(user => new ViewSubscriberStats()
                    {
                            FirstName = user.FirstName,
                            LastName = user.LastName,

                            // Filter counts by weekly range
                            PoliceTemplateCount = user.policeTemplates.Count(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-7) && x.CreatedAt <= DateTime.UtcNow),
                            CoverTemplateCount = user.CoverTempates.Count(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-7) && x.CreatedAt <= DateTime.UtcNow),
                            MarketingLibraryCount = user.MarketingLibraries.Count(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-7) && x.CreatedAt <= DateTime.UtcNow),

                            // Documents finalized within the weekly range
                            FinalizedDocumentsCount = user.policeTemplates
                                .SelectMany(pt => pt.Reports)
                                .SelectMany(x => x.Cases)
                                .Count(c => c.Status == CaseStatuses.Finalized && c.CreatedAt >= DateTime.UtcNow.AddDays(-7) && c.CreatedAt <= DateTime.UtcNow),
                        
                    }).ToList();
                // A fixed 30 days back, not a calendar month. If this runs on the 31st of a month,
                // the window begins on the 1st of that same month at the current time of day.
                case "monthly":
                    return users.Where(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-30) && x.CreatedAt <= DateTime.UtcNow).Take(10).Select(user => new ViewSubscriberStats()
                    {
                        FirstName = user.FirstName,
                        LastName = user.LastName,

                        // Filter counts by monthly range
                        PoliceTemplateCount = user.policeTemplates.Count(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-30) && x.CreatedAt <= DateTime.UtcNow),
                        CoverTemplateCount = user.CoverTempates.Count(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-30) && x.CreatedAt <= DateTime.UtcNow),
                        MarketingLibraryCount = user.MarketingLibraries.Count(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-30) && x.CreatedAt <= DateTime.UtcNow),

                        // Documents finalized within the monthly range
                        FinalizedDocumentsCount = user.policeTemplates
                            .SelectMany(pt => pt.Reports)
                            .SelectMany(x => x.Cases)
                            .Count(c => c.Status == CaseStatuses.Finalized && c.CreatedAt >= DateTime.UtcNow.AddDays(-30) && c.CreatedAt <= DateTime.UtcNow),

                    }).ToList();

                // A fixed 90 days back, which can be up to two days shorter than a three-month
                // calendar quarter, since a quarter can span 92 days. "lastquarter" handles the
                // calendar-aligned case.
                case "quarterly":
                    return users.Where(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-90) && x.CreatedAt <= DateTime.UtcNow).Take(10).Select(user => new ViewSubscriberStats()
                    {
                        FirstName = user.FirstName,
                        LastName = user.LastName,

                        // Filter counts by quarterly range
                        PoliceTemplateCount = user.policeTemplates.Count(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-90) && x.CreatedAt <= DateTime.UtcNow),
                        CoverTemplateCount = user.CoverTempates.Count(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-90) && x.CreatedAt <= DateTime.UtcNow),
                        MarketingLibraryCount = user.MarketingLibraries.Count(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-90) && x.CreatedAt <= DateTime.UtcNow),

                        // Documents finalized within the quarterly range
                        FinalizedDocumentsCount = user.policeTemplates
                            .SelectMany(pt => pt.Reports)
                            .SelectMany(x => x.Cases)
                            .Count(c => c.Status == CaseStatuses.Finalized && c.CreatedAt >= DateTime.UtcNow.AddDays(-90) && c.CreatedAt <= DateTime.UtcNow),

                    }).ToList();

                // A fixed 365 days back. When the window spans a February 29, it starts one
                // calendar day later than the same date a year earlier.
                case "yearly":
                    return users.Where(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-365) && x.CreatedAt <= DateTime.UtcNow).Take(10).Select(user => new ViewSubscriberStats()
                    {
                        FirstName = user.FirstName,
                        LastName = user.LastName,

                        // Filter counts by yearly range
                        PoliceTemplateCount = user.policeTemplates.Count(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-365) && x.CreatedAt <= DateTime.UtcNow),
                        CoverTemplateCount = user.CoverTempates.Count(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-365) && x.CreatedAt <= DateTime.UtcNow),
                        MarketingLibraryCount = user.MarketingLibraries.Count(x => x.CreatedAt >= DateTime.UtcNow.AddDays(-365) && x.CreatedAt <= DateTime.UtcNow),

                        // Documents finalized within the yearly range
                        FinalizedDocumentsCount = user.policeTemplates
                            .SelectMany(pt => pt.Reports)
                            .SelectMany(x => x.Cases)
                            .Count(c => c.Status == CaseStatuses.Finalized && c.CreatedAt >= DateTime.UtcNow.AddDays(-365) && c.CreatedAt <= DateTime.UtcNow),

                    }).ToList();

                // This branch covers the whole previous UTC calendar day, unlike "daily", which
                // looks back a rolling 24 hours from the current moment.
                case "yesterday":
                    DateTime yesterdayStart = DateTime.UtcNow.Date.AddDays(-1);        // Yesterday at 12:00 AM

                    // Comparing CreatedAt.Date for equality with a midnight value matches every
                    // time of day on that one date. Both the user filter and each count use this
                    // same test.
                    return users.Where(x => x.CreatedAt.Date == yesterdayStart).Take(10).Select(user => new ViewSubscriberStats()
                    {
                        FirstName = user.FirstName,
                        LastName = user.LastName,

                        // Filter counts by yesterday regardless of time
                        PoliceTemplateCount = user.policeTemplates.Count(x => x.CreatedAt.Date == yesterdayStart),
                        CoverTemplateCount = user.CoverTempates.Count(x => x.CreatedAt.Date == yesterdayStart),
                        MarketingLibraryCount = user.MarketingLibraries.Count(x => x.CreatedAt.Date == yesterdayStart),

                        // Documents finalized yesterday regardless of time
                        FinalizedDocumentsCount = user.policeTemplates
                            .SelectMany(pt => pt.Reports)
                            .SelectMany(x => x.Cases)
                            .Count(x => x.Status == CaseStatuses.Finalized && x.CreatedAt.Date == yesterdayStart),
                    }).ToList();

                 // The week runs Monday to Sunday, and DayOfWeek counts Sunday as 0. On a
                 // Wednesday (3) the start is today minus 9 days, a Monday, and the end is today
                 // minus 3 days, the Sunday just past. On a Sunday (0) the end is today minus 7
                 // days, so the current day is not part of last week.
                 case "lastweek":
                    // Calculate last week's date range
                    var lastWeekStartDate = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 7); // Start of last week
                    // The expression ((int)DayOfWeek + 6) % 7 gives the number of days since
                    // Monday. On a Monday (1) that is 0, so last week runs from today minus 7 to
                    // today minus 1.
                    var lastWeekEndDate = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 1); // End of last week

                    // Both bounds are midnight dates and are compared against CreatedAt.Date.
                    // Every hour of the final Sunday therefore falls inside the range, not just
                    // its first instant.
                    return users.Where(x => x.CreatedAt.Date >= lastWeekStartDate && x.CreatedAt.Date <= lastWeekEndDate).Take(10).Select(user => new ViewSubscriberStats()
                    {
                        FirstName = user.FirstName,
                        LastName = user.LastName,

                        // Filter counts by last week regardless of time
                        PoliceTemplateCount = user.policeTemplates.Count(x => x.CreatedAt.Date >= lastWeekStartDate && x.CreatedAt.Date <= lastWeekEndDate),
                        CoverTemplateCount = user.CoverTempates.Count(x => x.CreatedAt.Date >= lastWeekStartDate && x.CreatedAt.Date <= lastWeekEndDate),
                        MarketingLibraryCount = user.MarketingLibraries.Count(x => x.CreatedAt.Date >= lastWeekStartDate && x.CreatedAt.Date <= lastWeekEndDate),

                        // Documents finalized last week regardless of time
                        FinalizedDocumentsCount = user.policeTemplates
                            .SelectMany(pt => pt.Reports)
                            .SelectMany(x => x.Cases)
                            .Count(x => x.Status == CaseStatuses.Finalized && x.CreatedAt.Date >= lastWeekStartDate && x.CreatedAt.Date <= lastWeekEndDate),
                    }).ToList();

                // The first day of the current month is the anchor for both bounds. In January,
                // AddMonths(-1) rolls back to the first of December of the previous year.
                case "lastmonth":
                    // Calculate previous month's date range
                    var previousMonthStartDate = new DateTime(today.Year, today.Month, 1).AddMonths(-1); // First day of last month
                    // Stepping back one day from the first of the current month always lands on
                    // the true last day of the previous month. That covers 30-day and 31-day
                    // months, and February in both leap and non-leap years, with no month-length
                    // table.
                    var previousMonthEndDate = new DateTime(today.Year, today.Month, 1).AddDays(-1); // Last day of last month

                    // Here too the comparison uses CreatedAt.Date, so items created at any time on
                    // the last day of the previous month are included.
                    return users.Where(x => x.CreatedAt.Date >= previousMonthStartDate && x.CreatedAt.Date <= previousMonthEndDate).Take(10).Select(user => new ViewSubscriberStats()
                    {
                        FirstName = user.FirstName,
                        LastName = user.LastName,

                        // Filter counts by last month regardless of time
                        PoliceTemplateCount = user.policeTemplates.Count(x => x.CreatedAt.Date >= previousMonthStartDate && x.CreatedAt.Date <= previousMonthEndDate),
                        CoverTemplateCount = user.CoverTempates.Count(x => x.CreatedAt.Date >= previousMonthStartDate && x.CreatedAt.Date <= previousMonthEndDate),
                        MarketingLibraryCount = user.MarketingLibraries.Count(x => x.CreatedAt.Date >= previousMonthStartDate && x.CreatedAt.Date <= previousMonthEndDate),

                        // Documents finalized last month regardless of time
                        FinalizedDocumentsCount = user.policeTemplates
                            .SelectMany(pt => pt.Reports)
                            .SelectMany(x => x.Cases)
                            .Count(x => x.Status == CaseStatuses.Finalized && x.CreatedAt.Date >= previousMonthStartDate && x.CreatedAt.Date <= previousMonthEndDate),
                    }).ToList();

                // Months map to quarters 1 through 4 by integer division. For example, May gives
                // (5 - 1) / 3 + 1 = 2.
                case "lastquarter":
                    // Calculate last quarter's date range using StartDate and EndDate
                    var currentQuarter = (today.Month - 1) / 3 + 1;
                    // The year is copied so that the Q1 case below can step it back a year without
                    // touching today.
                    int year = today.Year;

                    // Adjust for last quarter (e.g., if current quarter is Q1, last quarter is Q4 of the previous year)
                    int previousQuarterMonth = (currentQuarter - 2) * 3 + 1;
                    // Only Q1 drives the month to zero or below, since (1 - 2) * 3 + 1 = -2.
                    // Adding 12 gives 10, so the previous quarter starts in October of the prior
                    // year. Q2 already gives month 1, which is January of the same year.
                    if (previousQuarterMonth <= 0)
                    {
                        previousQuarterMonth += 12;
                        year--; // Adjust year for Q4
                    }

                    // For example, in August the current quarter is 3 and previousQuarterMonth is
                    // (3 - 2) * 3 + 1 = 4, so the start is April 1 of the same year at UTC
                    // midnight.
                    DateTime previousQuarterStart = new DateTime(year, previousQuarterMonth, 1, 0, 0, 0, DateTimeKind.Utc);
                    // Adding three months and subtracting one tick gives the last instant of the
                    // quarter's final day. Because the filters compare CreatedAt.Date, which is
                    // midnight, against this bound, the whole of that last day still passes the
                    // test.
                    DateTime previousQuarterEnd = previousQuarterStart.AddMonths(3).AddTicks(-1); // Last day of previous quarter

                    // The same inclusive date range filters the users, each kind of template, and
                    // the finalized cases, the last of which are judged by their own CreatedAt.
                    return users.Where(x => x.CreatedAt.Date >= previousQuarterStart && x.CreatedAt.Date <= previousQuarterEnd).Take(10).Select(user => new ViewSubscriberStats()
                    {
                        FirstName = user.FirstName,
                        LastName = user.LastName,

                        // Filter counts by last quarter regardless of time
                        PoliceTemplateCount = user.policeTemplates.Count(x => x.CreatedAt.Date >= previousQuarterStart && x.CreatedAt.Date <= previousQuarterEnd),
                        CoverTemplateCount = user.CoverTempates.Count(x => x.CreatedAt.Date >= previousQuarterStart && x.CreatedAt.Date <= previousQuarterEnd),
                        MarketingLibraryCount = user.MarketingLibraries.Count(x => x.CreatedAt.Date >= previousQuarterStart && x.CreatedAt.Date <= previousQuarterEnd),

                        // Documents finalized last quarter regardless of time
                        FinalizedDocumentsCount = user.policeTemplates
                            .SelectMany(pt => pt.Reports)
                            .SelectMany(x => x.Cases)
                            .Count(x => x.Status == CaseStatuses.Finalized && x.CreatedAt.Date >= previousQuarterStart && x.CreatedAt.Date <= previousQuarterEnd),
                    }).ToList();

                // Last year runs from January 1 to December 31 of today's year minus one, with
                // both bounds at midnight.
                case "lastyear":
                    // Calculate last year's date range
                    DateTime last_Year_StartDate = new DateTime(today.Year - 1, 1, 1); // Start of last year (January 1st)
                    // This end bound is midnight on December 31, but it is compared against
                    // CreatedAt.Date, so anything created on that day is included.
                    DateTime last_Year_EndDate = new DateTime(today.Year - 1, 12, 31); // End of last year (December 31st)

                    // Only users whose whole-date creation falls inside the previous calendar year
                    // are listed. Users created earlier are dropped even if they were active
                    // during that year.
                    return users.Where(x => x.CreatedAt.Date >= last_Year_StartDate && x.CreatedAt.Date <= last_Year_EndDate).Take(10).Select(user => new ViewSubscriberStats()
                    {
                        FirstName = user.FirstName,
                        LastName = user.LastName,

                        // Filter counts by last year regardless of time
                        PoliceTemplateCount = user.policeTemplates.Count(x => x.CreatedAt.Date >= last_Year_StartDate && x.CreatedAt.Date <= last_Year_EndDate),
                        CoverTemplateCount = user.CoverTempates.Count(x => x.CreatedAt.Date >= last_Year_StartDate && x.CreatedAt.Date <= last_Year_EndDate),
                        MarketingLibraryCount = user.MarketingLibraries.Count(x => x.CreatedAt.Date >= last_Year_StartDate && x.CreatedAt.Date <= last_Year_EndDate),

                        // Documents finalized last year regardless of time
                        FinalizedDocumentsCount = user.policeTemplates
                            .SelectMany(pt => pt.Reports)
                            .SelectMany(x => x.Cases)
                            .Count(x => x.Status == CaseStatuses.Finalized && x.CreatedAt.Date >= last_Year_StartDate && x.CreatedAt.Date <= last_Year_EndDate),
                    }).ToList();

                // The from and to values are compared against full CreatedAt timestamps rather
                // than dates. A to value at midnight therefore excludes everything later on that
                // day. The same two bounds apply to the users and to every count.
                case "custom":
                    return users.Where(x => x.CreatedAt >= from && x.CreatedAt <= to).Take(10).Select(user => new ViewSubscriberStats()
                    {
                        FirstName = user.FirstName,
                        LastName = user.LastName,

                        // Filter counts by custom date range
                        PoliceTemplateCount = user.policeTemplates.Count(x => x.CreatedAt >= from && x.CreatedAt <= to),
                        CoverTemplateCount = user.CoverTempates.Count(x => x.CreatedAt >= from && x.CreatedAt <= to),
                        MarketingLibraryCount = user.MarketingLibraries.Count(x => x.CreatedAt >= from && x.CreatedAt <= to),

                        // Documents finalized within the custom date range
                        FinalizedDocumentsCount = user.policeTemplates
                            .SelectMany(pt => pt.Reports)
                            .SelectMany(x => x.Cases)
                            .Count(c => c.Status == CaseStatuses.Finalized && c.CreatedAt >= from && c.CreatedAt <= to),
                    }).ToList();

                // An unrecognized keyword returns null rather than an empty list. This includes a
                // spaced form such as "last week" and an empty string, so callers must treat null
                // separately from "no subscribers found".
                default:
                    return null;
            }
        }
    }
}

/*
 * Counts organization accounts for an admin dashboard as active, blocked, expired and renewed,
 * within a reporting period chosen by name. GetSubscriberCountStats starts from one query over
 * organization users and picks a date window from the period name. It then runs four count queries
 * against the database, each limited to users whose creation time falls in that window. Active and
 * blocked come from the user's status, while expired and renewed compare the EndDate of the user's
 * most recent payment with the current UTC time. The four numbers go into a new
 * ViewDashboardStats; nothing in the context is changed.
 */
using AutoMapper;
using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.Dtos.AdminDtos.Earnings;
using GarsaLia.Configurations;
using GarsaLia.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;

namespace DataLayer.Repository.AdminRepo.AdminDashboardRepo
{
    public partial class AdminDashboardRepository:IAdminDashboardRepository
    {
        /// <summary>
        /// Returns the four subscriber counts for the period named by type, where from and to are
        /// read only when type is "custom". The window filters on when the organization account was
        /// created, not on payment dates, so each count describes accounts registered in the
        /// period. The payment-based counts ignore Status, so the same account can appear in both
        /// the active count and the renewed count.
        /// </summary>
        private ViewDashboardStats GetSubscriberCountStats(string type = null, DateTime? from = null, DateTime? to = null)
        {
           var viewStats = new ViewDashboardStats();
            
            // Every count below builds on this query, which is never materialised itself. Users
            // with no role, or with a role name other than "organization", are excluded from all
            // four numbers. Because baseOrgs is an IQueryable, each Count call that follows sends
            // its own query to the database.
            var baseOrgs = _context.Users.Where(x => x.userRole != null && x.userRole.Name == "organization");

            // All four stay 0 unless a case assigns them; every case in the switch, including
            // default, assigns all four.
            int activeSubs = 0;
            int blockedSubs = 0;
            int expiredSubs = 0;
            int renewedSubs = 0;

            // Midnight of the current UTC day, used only by the calendar-based cases (lastweek,
            // lastmonth, lastquarter, lastyear) to build whole-day ranges.
            var today = DateTime.UtcNow.Date;

            // Matching ignores case because of ToLower. A null type becomes null and, like any
            // unrecognised name, falls through to default, which counts over all time with no date
            // filter.
            switch (type?.ToLower())
            {
                // Rolling windows: each ends at the current moment, not at a day boundary. Called
                // at 10:00 UTC, "daily" covers 10:00 the previous day through now, and both ends
                // are inclusive.
                case "daily":
                    // Only Active and Blocked are counted; a user with any other status shows up
                    // in neither of the first two numbers.
                    activeSubs = baseOrgs.Count(x => x.Status == UserStatuses.Active && x.CreatedAt >= DateTime.UtcNow.AddDays(-1) && x.CreatedAt <= DateTime.UtcNow);
                    blockedSubs = baseOrgs.Count(x => x.Status == UserStatuses.Blocked && x.CreatedAt >= DateTime.UtcNow.AddDays(-1) && x.CreatedAt <= DateTime.UtcNow);
                    // The latest payment is the one with the greatest CreatedAt. An account counts
                    // as expired when that payment's EndDate is already in the past.
                    expiredSubs = baseOrgs.Count(x => x.payments != null &&
                                              x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate < DateTime.UtcNow &&x.CreatedAt >= DateTime.UtcNow.AddDays(-1) && x.CreatedAt <= DateTime.UtcNow);
                    // Counted as renewed when the latest payment's EndDate is still in the future;
                    // this test also requires at least one payment row. An EndDate exactly equal
                    // to the current instant is neither expired nor renewed.
                    renewedSubs = baseOrgs.Count(x => x.payments != null &&
                                             x.payments.Count >= 1 &&
                                             x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate > DateTime.UtcNow &&x.CreatedAt >= DateTime.UtcNow.AddDays(-1) && x.CreatedAt <= DateTime.UtcNow);
                    break;

                // Same four counts as "daily", with the window widened to the last seven days up
                // to now.
                case "weekly":
                    activeSubs = baseOrgs.Count(x => x.Status == UserStatuses.Active &&x.CreatedAt>=DateTime.UtcNow.AddDays(-7) && x.CreatedAt <= DateTime.UtcNow);
                    blockedSubs = baseOrgs.Count(x => x.Status == UserStatuses.Blocked &&x.CreatedAt >= DateTime.UtcNow.AddDays(-7) && x.CreatedAt <= DateTime.UtcNow);
                    expiredSubs = baseOrgs.Count(x => x.payments != null &&
                                              x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate < DateTime.UtcNow && x.CreatedAt >= DateTime.UtcNow.AddDays(-7) && x.CreatedAt <= DateTime.UtcNow);
                    renewedSubs = baseOrgs.Count(x => x.payments != null &&
                                             x.payments.Count >= 1 &&
                                             x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate > DateTime.UtcNow && x.CreatedAt >= DateTime.UtcNow.AddDays(-7) && x.CreatedAt <= DateTime.UtcNow);
                    break;

                // A fixed 30-day rolling window, not the calendar month; see "lastmonth" for the
                // previous calendar month.
                case "monthly":
                    activeSubs = baseOrgs.Count(x => x.Status == UserStatuses.Active && x.CreatedAt >= DateTime.UtcNow.AddDays(-30) && x.CreatedAt <= DateTime.UtcNow);
                    blockedSubs = baseOrgs.Count(x => x.Status == UserStatuses.Blocked && x.CreatedAt >= DateTime.UtcNow.AddDays(-30) && x.CreatedAt <= DateTime.UtcNow);
                    expiredSubs = baseOrgs.Count(x => x.payments != null &&
                                              x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate < DateTime.UtcNow && x.CreatedAt >= DateTime.UtcNow.AddDays(-30) && x.CreatedAt <= DateTime.UtcNow);
                    renewedSubs = baseOrgs.Count(x => x.payments != null &&
                                             x.payments.Count >= 1 &&
                                             x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate > DateTime.UtcNow && x.CreatedAt >= DateTime.UtcNow.AddDays(-30) && x.CreatedAt <= DateTime.UtcNow);
                    break;

                // A fixed 90-day rolling window, not a calendar quarter; see "lastquarter" for
                // that.
                case "quarterly":
                    activeSubs = baseOrgs.Count(x => x.Status == UserStatuses.Active && x.CreatedAt >= DateTime.UtcNow.AddDays(-90) && x.CreatedAt <= DateTime.UtcNow);
                    blockedSubs = baseOrgs.Count(x => x.Status == UserStatuses.Blocked && x.CreatedAt >= DateTime.UtcNow.AddDays(-90) && x.CreatedAt <= DateTime.UtcNow);
                    expiredSubs = baseOrgs.Count(x => x.payments != null &&
                                              x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate < DateTime.UtcNow && x.CreatedAt >= DateTime.UtcNow.AddDays(-90) && x.CreatedAt <= DateTime.UtcNow);
                    renewedSubs = baseOrgs.Count(x => x.payments != null &&
                                             x.payments.Count >= 1 &&
                                             x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate > DateTime.UtcNow && x.CreatedAt >= DateTime.UtcNow.AddDays(-90) && x.CreatedAt <= DateTime.UtcNow);
                    break;

                // A fixed 365-day rolling window, not the calendar year; see "lastyear" for that.
                case "yearly":
                    activeSubs = baseOrgs.Count(x => x.Status == UserStatuses.Active && x.CreatedAt >= DateTime.UtcNow.AddDays(-365) && x.CreatedAt <= DateTime.UtcNow);
                    blockedSubs = baseOrgs.Count(x => x.Status == UserStatuses.Blocked && x.CreatedAt >= DateTime.UtcNow.AddDays(-365) && x.CreatedAt <= DateTime.UtcNow);
                    expiredSubs = baseOrgs.Count(x => x.payments != null &&
                                              x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate < DateTime.UtcNow && x.CreatedAt >= DateTime.UtcNow.AddDays(-365) && x.CreatedAt <= DateTime.UtcNow);
                    renewedSubs = baseOrgs.Count(x => x.payments != null &&
                                             x.payments.Count >= 1 &&
                                             x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate > DateTime.UtcNow && x.CreatedAt >= DateTime.UtcNow.AddDays(-365) && x.CreatedAt <= DateTime.UtcNow);
                    break;
                // The previous UTC calendar day. For example, on 15 March the range is 14 March.
                case "yesterday":
                    var yesterdayStart = DateTime.UtcNow.Date.AddDays(-1).Date;

                    // Only the date part of CreatedAt is compared, so any time during yesterday
                    // matches.
                    activeSubs = baseOrgs.Count(x => x.Status == UserStatuses.Active && x.CreatedAt.Date == yesterdayStart);
                    blockedSubs = baseOrgs.Count(x => x.Status == UserStatuses.Blocked && x.CreatedAt.Date == yesterdayStart);
                    expiredSubs = baseOrgs.Count(x => x.payments != null &&
                                              x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate < DateTime.UtcNow && x.CreatedAt.Date == yesterdayStart);
                    renewedSubs = baseOrgs.Count(x => x.payments != null &&
                                             x.payments.Count >= 1 &&
                                             x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate > DateTime.UtcNow && x.CreatedAt.Date == yesterdayStart);
                    break;


                case "lastweek":
                    // (DayOfWeek + 6) % 7 counts days since Monday, so this steps back to the
                    // Sunday before this week's Monday, 7 days on a Sunday. The previous week then runs
                    // from Monday to that Sunday. For example, on a Wednesday it goes back three
                    // days to Sunday, and the start is the Monday six days before that.
                    var lastWeekEndDate = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 1);

                    // Six days before that Sunday is the Monday that starts the week. Date-only
                    // comparisons on both ends take in the whole of both days.
                    var lastWeekStartDate = lastWeekEndDate.AddDays(-6);
                    activeSubs = baseOrgs.Count(x => x.Status == UserStatuses.Active && x.CreatedAt.Date >= lastWeekStartDate && x.CreatedAt.Date <= lastWeekEndDate);
                    blockedSubs = baseOrgs.Count(x => x.Status == UserStatuses.Blocked && x.CreatedAt.Date >= lastWeekStartDate && x.CreatedAt.Date <= lastWeekEndDate);
                    expiredSubs = baseOrgs.Count(x => x.payments != null &&
                                              x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate < DateTime.UtcNow && x.CreatedAt.Date >= lastWeekStartDate && x.CreatedAt.Date <= lastWeekEndDate);
                    renewedSubs = baseOrgs.Count(x => x.payments != null &&
                                             x.payments.Count >= 1 &&
                                             x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate > DateTime.UtcNow && x.CreatedAt.Date >= lastWeekStartDate && x.CreatedAt.Date <= lastWeekEndDate);
                    break;

                // The whole previous calendar month, bounded by dates and compared against
                // CreatedAt.Date, so both end days are fully included.
                case "lastmonth":
                    // For example, on 15 March 2024 this is 1 February 2024. In January it is 1
                    // December of the previous year, because AddMonths carries the year.
                    var previousMonthStartDate = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
                    // The day before the first of the current month, so the month length comes out
                    // right: 29 February 2024 in the example, or 31 December when today is in
                    // January.
                    var previousMonthEndDate = new DateTime(today.Year, today.Month, 1).AddDays(-1);

                    activeSubs = baseOrgs.Count(x => x.Status == UserStatuses.Active && x.CreatedAt.Date >= previousMonthStartDate && x.CreatedAt.Date <= previousMonthEndDate);
                    blockedSubs = baseOrgs.Count(x => x.Status == UserStatuses.Blocked && x.CreatedAt.Date >= previousMonthStartDate && x.CreatedAt.Date <= previousMonthEndDate);
                    expiredSubs = baseOrgs.Count(x => x.payments != null &&
                                              x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate < DateTime.UtcNow && x.CreatedAt.Date >= previousMonthStartDate && x.CreatedAt.Date <= previousMonthEndDate);
                    renewedSubs = baseOrgs.Count(x => x.payments != null &&
                                             x.payments.Count >= 1 &&
                                             x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate > DateTime.UtcNow && x.CreatedAt.Date >= previousMonthStartDate && x.CreatedAt.Date <= previousMonthEndDate);
                    break;

                // The previous calendar quarter, with quarters starting in January, April, July
                // and October.
                case "lastquarter":
                    // Maps months 1–3 to 1, 4–6 to 2, 7–9 to 3 and 10–12 to 4. For example, in May
                    // (month 5): (5 - 1) / 3 + 1 = 2.
                    int currentQuarter = (today.Month - 1) / 3 + 1;
                    int year = today.Year;
                    int previousQuarter = currentQuarter - 1;
                    // In the first quarter the previous one is quarter 4 of last year. In
                    // February, for example, the result is quarter 4 of the previous year.
                    if (previousQuarter <= 0)
                    {
                        previousQuarter += 4;
                        year--; 
                    }

                    // Month of the quarter's first day: quarter 1 gives month 1, quarter 4 gives
                    // (4 - 1) * 3 + 1 = 10.
                    var previousQuarterStart = new DateTime(year, ((previousQuarter - 1) * 3) + 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // One tick before the next quarter's start. For quarter 1 this is 31 March
                    // 23:59:59.9999999, so a CreatedAt.Date of 31 March still passes the <= test
                    // below.
                    var previousQuarterEnd = previousQuarterStart.AddMonths(3).AddTicks(-1); 
                    activeSubs = baseOrgs.Count(x => x.Status == UserStatuses.Active && x.CreatedAt.Date >= previousQuarterStart && x.CreatedAt.Date <= previousQuarterEnd);
                    blockedSubs = baseOrgs.Count(x => x.Status == UserStatuses.Blocked && x.CreatedAt.Date >= previousQuarterStart && x.CreatedAt.Date <= previousQuarterEnd);
                    expiredSubs = baseOrgs.Count(x => x.payments != null &&
                                              x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate < DateTime.UtcNow && x.CreatedAt.Date >= previousQuarterStart && x.CreatedAt.Date <= previousQuarterEnd);
                    renewedSubs = baseOrgs.Count(x => x.payments != null &&
                                             x.payments.Count >= 1 &&
                                             x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate > DateTime.UtcNow && x.CreatedAt.Date >= previousQuarterStart && x.CreatedAt.Date <= previousQuarterEnd);
                    break;

                // The whole previous calendar year. Called in 2024, it runs from 1 January 2023 to
                // 31 December 2023.
                case "lastyear":
                    // Because CreatedAt.Date is compared with these bounds, any time on 31
                    // December is still inside the range.
                    var last_Year_StartDate = new DateTime(today.Year - 1, 1, 1);
                    var last_Year_EndDate = new DateTime(today.Year - 1, 12, 31);

                    activeSubs = baseOrgs.Count(x => x.Status == UserStatuses.Active && x.CreatedAt.Date >= last_Year_StartDate && x.CreatedAt.Date <= last_Year_EndDate);
                    blockedSubs = baseOrgs.Count(x => x.Status == UserStatuses.Blocked && x.CreatedAt.Date >= last_Year_StartDate && x.CreatedAt.Date <= last_Year_EndDate);
                    expiredSubs = baseOrgs.Count(x => x.payments != null &&
                                              x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate < DateTime.UtcNow && x.CreatedAt.Date >= last_Year_StartDate && x.CreatedAt.Date <= last_Year_EndDate);
                    renewedSubs = baseOrgs.Count(x => x.payments != null &&
                                             x.payments.Count >= 1 &&
                                             x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate > DateTime.UtcNow && x.CreatedAt.Date >= last_Year_StartDate && x.CreatedAt.Date <= last_Year_EndDate);
                    break;

                // Uses the caller's from and to as given, not truncated to dates. Both bounds are
                // inclusive and compared against the full CreatedAt timestamp, so a to value at
                // midnight excludes the rest of that day.
                case "custom":


                    activeSubs = baseOrgs.Count(x => x.Status == UserStatuses.Active && x.CreatedAt >= from && x.CreatedAt <= to);
                    blockedSubs = baseOrgs.Count(x => x.Status == UserStatuses.Blocked && x.CreatedAt >= from && x.CreatedAt <= to);
                    expiredSubs = baseOrgs.Count(x => x.payments != null &&
                                              x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate < DateTime.UtcNow && x.CreatedAt >= from && x.CreatedAt <= to);
                    renewedSubs = baseOrgs.Count(x => x.payments != null &&
                                             x.payments.Count >= 1 &&
                                             x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate > DateTime.UtcNow && x.CreatedAt >= from && x.CreatedAt <= to);


                    break;

                // Counts over all organization accounts with no creation-date filter. The expired
                // and renewed counts still compare against the current time.
                default:
                    activeSubs = baseOrgs.Count(x => x.Status == UserStatuses.Active);
                    blockedSubs = baseOrgs.Count(x => x.Status == UserStatuses.Blocked);
                    expiredSubs = baseOrgs.Count(x => x.payments != null &&
                                              x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate < DateTime.UtcNow);
                    renewedSubs = baseOrgs.Count(x => x.payments != null &&
                                             x.payments.Count >= 1 &&
                                             x.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate > DateTime.UtcNow);
                    break;
            }


            // Only these four members of ViewDashboardStats are set here; any others keep the
            // values the new instance starts with.
            viewStats.ActiveSubscribers = activeSubs;
            viewStats.BlockedSubscribers = blockedSubs;
            viewStats.ExpiredSubscribers = expiredSubs;
            viewStats.RenewedSubscribers = renewedSubs;
            return viewStats;
        }

    }
}

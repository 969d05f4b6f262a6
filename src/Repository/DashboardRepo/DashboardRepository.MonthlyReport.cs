/*
 * Builds dashboard activity counts for one parent user's reports, returned as MonthlyReportDto
 * rows whose number and granularity depend on the type string. One base query feeds every branch:
 * reports whose template belongs to parentId and that are not avoided. Each branch picks a time
 * window from the current UTC or local clock, or from the from and to arguments. It then counts
 * created reports, cases, finalized cases and converted cases per day or per month. Every count is
 * a separate query composed on that base query, and nothing is awaited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GarsaLia.Models;
using GarsaLia.Configurations;
using System.ComponentModel.Design;
using DataLayer.Models;
using DataLayer.Dtos.Dashboard;
using DataLayer.Repository.DashboardRepo;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.DashboardRepo
{
    public partial class DashboardRepository : IDashboardRepository
    {
        /// <summary>
        /// type is matched after ToLower, so a null type throws NullReferenceException before any
        /// query runs, and any unmatched value falls through to the default seven-day window. from
        /// and to are read only by the custom branch. Rows are appended oldest first. The list is
        /// never null, though the custom branch can leave it empty.
        /// </summary>
        public async Task<List<MonthlyReportDto>> GetMonthlyReport(Guid parentId, string type, DateTime? from, DateTime? to)
        {
            // Filled by exactly one switch branch. It gets one row for daily and yesterday, seven
            // for the week and default branches, one per calendar day for month branches, three
            // for quarter branches and twelve for year branches.
            var reports = new List<MonthlyReportDto>();
            // IsAvoided is tested as false or null, so only reports explicitly marked true are
            // dropped. Every later query starts from this one, so the parent and avoided filters
            // also bound every case, finalized and converted count.
            var reportQuery = _context.Reports
                .Where(r => r.PoliceTemplate.UserId == parentId && (r.IsAvoided == false || r.IsAvoided == null))
                .Include(r => r.Cases);


            // Adding a day, subtracting one tick and taking .Date lands back on the current UTC
            // date at midnight: 23:59:59.9999999 of today truncates to today 00:00. The daily,
            // week, lastmonth, quarter and lastyear branches anchor on this value. Monthly and
            // yearly read DateTime.UtcNow directly, and the default branch uses local
            // DateTime.Now.
            DateTime today = DateTime.UtcNow.Date.AddDays(1).AddTicks(-1).Date;

            switch (type.ToLower())
            {
                case "daily":

                    // Both queries match reports created on today's UTC date. The first is counted
                    // as files. The second is expanded to its cases, so CasesCounts includes every
                    // case of today's reports whatever the case's own creation date.
                    var reportsQueryToday = reportQuery.Where(r => r.CreatedAt.Date == today);
                    var caseReportsQueryToday = reportQuery.Where(r => r.CreatedAt.Date == today);
                    // Finalized cases come from all of the parent's non-avoided reports, not only
                    // today's, and are matched on the finalization date alone.
                    var cases = reportQuery.SelectMany(r => r.Cases)
                                         .Where(c => c.Status == CaseStatuses.Finalized && c.FinalizedDate.Value.Date == today);


                    var filesCountsToday = reportsQueryToday.Count();
                    var casesCountsToday = caseReportsQueryToday.SelectMany(r => r.Cases).Count();
                    var finalizedsCountsToday = cases.Count();

                    // The row is stamped with local DateTime.Now, time of day included, while the
                    // filters use the UTC midnight date. ConvertedCounts also spans all the
                    // parent's reports and matches on IsConvertedDate.
                    reports.Add(new MonthlyReportDto()
                    {
                        FilesCounts = filesCountsToday,
                        CasesCounts = casesCountsToday,
                        FinalizedCounts = finalizedsCountsToday,
                        ConvertedCounts = (reportQuery.SelectMany(r => r.Cases)).Where(x => x.IsConverted == true && x.IsConvertedDate.Value.Date == today).Count(),
                        DateTime = DateTime.Now
                    });
                    break;

                case "yesterday":

                    // Computed from UtcNow rather than from today, but both reduce to midnight, so
                    // this is the UTC date one day back.
                    var yesterdayStart = DateTime.UtcNow.Date.AddDays(-1).Date;
                    var reportsQueryYesterday = reportQuery.Where(r => r.CreatedAt.Date == yesterdayStart);
                    var caseReportsQueryYesterday = reportQuery.Where(r => r.CreatedAt.Date == yesterdayStart);
                    var caseQuery = reportQuery
                                    .SelectMany(r => r.Cases)
                                    .Where(c => c.Status == CaseStatuses.Finalized && c.FinalizedDate.Value.Date == yesterdayStart);

                    var filescounts = reportsQueryYesterday.Count();
                    // As in daily, this counts all cases of reports created yesterday, with no
                    // check on the case's own date.
                    var casescounts = caseReportsQueryYesterday.SelectMany(r => r.Cases).Count();
                    var finalizedsCounts = caseQuery.Count();

                    // Stamped with local time one day back, time of day included.
                    reports.Add(new MonthlyReportDto()
                    {
                        FilesCounts = filescounts,
                        CasesCounts = casescounts,
                        FinalizedCounts = finalizedsCounts,
                        ConvertedCounts = (reportQuery.SelectMany(r => r.Cases)).Where(x => x.IsConverted == true && x.IsConvertedDate.Value.Date == yesterdayStart).Count(),
                        DateTime = DateTime.Now.AddDays(-1)
                    });

                    break;

                // Covers the Monday-to-Sunday week that contains today and emits a row for every
                // day, including days not yet reached. Adding 7 before % 7 keeps Sunday from going
                // negative: Sunday (0) gives (0 - 1 + 7) % 7 = 6 days back to Monday, while
                // Wednesday (3) gives 2.
                case "weekly":

                    // Calculate the start and end of the current week (Monday to Sunday)
                    int currentDayOfWeek = (int)today.DayOfWeek; // Sunday=0, Monday=1, ..., Saturday=6

                    // Calculate days to subtract to reach Monday (start)
                    int daysSinceMonday = (currentDayOfWeek - 1 + 7) % 7;

                    // Calculate start of the week
                    var currentWeekStart = today.AddDays(-daysSinceMonday).Date;

                    // Calculate end of the week
                    var currentWeekEnd = currentWeekStart.AddDays(7).AddTicks(-1);


                    // Bounds are inclusive from Monday 00:00 to the last tick of Sunday, so a
                    // report created late on Sunday still falls in the week.
                    var reportsQueryCurrentWeek = reportQuery.Where(r => r.CreatedAt >= currentWeekStart && r.CreatedAt <= currentWeekEnd);
                    var caseReportsQueryCurrentWeek = reportQuery.Where(r => r.CreatedAt >= currentWeekStart && r.CreatedAt <= currentWeekEnd);
                    // Finalized cases are taken from all of the parent's reports and bounded only
                    // by FinalizedDate within the week.
                    var finalizedCasesCurrentWeek = reportQuery
                                   .SelectMany(r => r.Cases)
                                   .Where(c => c.Status == CaseStatuses.Finalized && c.FinalizedDate >= currentWeekStart && c.FinalizedDate <= currentWeekEnd);

                    // Each day narrows the week queries by matching dates. Cases come only from
                    // reports created this week and are bucketed by the case's own CreatedAt, so a
                    // case added this week to an older report is not counted.
                    for (int i = 0; i < 7; i++)
                    {
                        DateTime currentDate = currentWeekStart.AddDays(i);
                        var filesCountsOnDay = reportsQueryCurrentWeek.Count(r => r.CreatedAt.Date == currentDate.Date);
                        var casesCountsOnDay = caseReportsQueryCurrentWeek.SelectMany(r => r.Cases).Count(c => c.CreatedAt.Date == currentDate.Date);
                        var finalizedsCountsOnDay = finalizedCasesCurrentWeek.Count(c => c.FinalizedDate.Value.Date == currentDate.Date);

                        // Each Count() is its own query, so every day issues four and the week
                        // issues 28. The converted test compares a date part with currentDate,
                        // which is midnight, so equality selects the whole day.
                        reports.Add(new MonthlyReportDto()
                        {
                            FilesCounts = filesCountsOnDay,
                            CasesCounts = casesCountsOnDay,
                            FinalizedCounts = finalizedsCountsOnDay,
                            ConvertedCounts = reportQuery.SelectMany(r => r.Cases).Where(x => x.IsConverted == true && x.IsConvertedDate.Value.Date == currentDate).Count(),
                            DateTime = currentDate
                        });


                    }
                    break;

                // ((int)today.DayOfWeek + 6) % 7 is the same days-since-Monday offset as in the
                // weekly branch. On a Wednesday it is 2, so the start is today minus 9 days, the
                // previous Monday. The end is this Monday minus one tick, the last instant of the
                // previous Sunday.
                case "lastweek":

                    // Calculate the start date of the last week (Monday)
                    DateTime lastWeekStartDate = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 7);

                    // Calculate the end date of the last week (Sunday)
                    DateTime lastWeekEndDate = today.AddDays(-(((int)today.DayOfWeek + 6) % 7)).AddTicks(-1);

                    var reportsQueryLastWeek = reportQuery.Where(r => r.CreatedAt >= lastWeekStartDate && r.CreatedAt <= lastWeekEndDate);
                    var caseReportsQueryLastWeek = reportQuery.Where(r => r.CreatedAt >= lastWeekStartDate && r.CreatedAt <= lastWeekEndDate);
                    var finalizedCasesLastWeek = reportQuery
                                       .SelectMany(r => r.Cases)
                                       .Where(c => c.Status == CaseStatuses.Finalized && c.FinalizedDate >= lastWeekStartDate && c.FinalizedDate <= lastWeekEndDate);

                    // Seven rows from that Monday to Sunday. Cases are bucketed as in the weekly
                    // branch, only from reports created within last week.
                    for (int i = 0; i < 7; i++)
                    {
                        DateTime currentDayOfLastWeek = lastWeekStartDate.AddDays(i);
                        var filesCountsOnDay = reportsQueryLastWeek.Count(r => r.CreatedAt.Date == currentDayOfLastWeek.Date);
                        var casesCountsOnDay = caseReportsQueryLastWeek.SelectMany(r => r.Cases).Count(c => c.CreatedAt.Date == currentDayOfLastWeek.Date);
                        var finalizedsCountsOnDay = finalizedCasesLastWeek.Count(c => c.FinalizedDate.Value.Date == currentDayOfLastWeek.Date);

                        reports.Add(new MonthlyReportDto()
                        {
                            FilesCounts = filesCountsOnDay,
                            CasesCounts = casesCountsOnDay,
                            FinalizedCounts = finalizedsCountsOnDay,
                            ConvertedCounts = (reportQuery.SelectMany(r => r.Cases)).Where(x => x.IsConverted == true && x.IsConvertedDate.Value.Date == currentDayOfLastWeek).Count(),
                            DateTime = currentDayOfLastWeek
                        });

                    }

                    break;

                case "monthly":

                    // Year and month come from DateTime.UtcNow, giving an Unspecified-kind
                    // midnight on the first. The end is the last tick before the first of the next
                    // month.
                    var currentMonthStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
                    var currentMonthEnd = currentMonthStart.AddMonths(1).AddTicks(-1);

                    var reportsQuery = reportQuery.Where(r => r.CreatedAt >= currentMonthStart && r.CreatedAt <= currentMonthEnd);
                    var caseReportsQueryCurrentMonth = reportQuery.Where(r => r.CreatedAt >= currentMonthStart && r.CreatedAt <= currentMonthEnd);
                    var finalizedCasesCurrentMonth = reportQuery.SelectMany(r => r.Cases)
                                        .Where(c => c.Status == CaseStatuses.Finalized && c.FinalizedDate >= currentMonthStart && c.FinalizedDate <= currentMonthEnd);

                    // The span is one tick short of a whole number of days, so .Days truncates and
                    // + 1 restores the count. For a 30-day month the span is 29 days
                    // 23:59:59.9999999, Days is 29, and the loop runs 30 times.
                    var daysInCurrentMonth = (currentMonthEnd - currentMonthStart).Days + 1;

                    // One row per calendar day, including days later this month that have not
                    // happened yet. At four counts per day, a 31-day month issues 124 count
                    // queries.
                    for (int i = 0; i < daysInCurrentMonth; i++)
                    {
                        var currentDate = currentMonthStart.AddDays(i);
                        var filesCountsOnDay = reportsQuery.Count(r => r.CreatedAt.Date == currentDate.Date);
                        var casesCountsOnDay = caseReportsQueryCurrentMonth.SelectMany(r => r.Cases).Count(c => c.CreatedAt.Date == currentDate.Date);
                        var finalizedsCountsOnDay = finalizedCasesCurrentMonth.Count(c => c.FinalizedDate.Value.Date == currentDate.Date);

                        reports.Add(new MonthlyReportDto()
                        {
                            FilesCounts = filesCountsOnDay,
                            CasesCounts = casesCountsOnDay,
                            FinalizedCounts = finalizedsCountsOnDay,
                            ConvertedCounts = (reportQuery.SelectMany(r => r.Cases)).Where(x => x.IsConverted == true && x.IsConvertedDate.Value.Date == currentDate).Count(),
                            DateTime = currentDate
                        });

                    }

                    break;

                case "lastmonth":

                    // Calculate the start and end dates of the previous month based on the current month
                    DateTime previousMonthStartDate = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
                    // The first of the current month minus one tick is the last instant of the
                    // previous month, so the window is exactly that month. AddMonths(-1) from a
                    // day-1 date never needs to clamp.
                    DateTime previousMonthEndDate = new DateTime(today.Year, today.Month, 1).AddTicks(-1);

                    var reportsQueryPreviousMonth = reportQuery.Where(r => r.CreatedAt >= previousMonthStartDate && r.CreatedAt <= previousMonthEndDate);
                    var caseReportsQueryPreviousMonth = reportQuery.Where(r => r.CreatedAt >= previousMonthStartDate && r.CreatedAt <= previousMonthEndDate);
                    var caseQueryPreviousMonth = reportQuery.SelectMany(r => r.Cases)
                                        .Where(c => c.Status == CaseStatuses.Finalized && c.FinalizedDate >= previousMonthStartDate && c.FinalizedDate <= previousMonthEndDate);

                    // Same truncation as in the monthly branch. After a 28-day February the span
                    // is 27 days plus one day less a tick, so Days is 27 and the loop emits 28
                    // rows.
                    var daysInPreviousMonth = (previousMonthEndDate - previousMonthStartDate).Days + 1;

                    for (int i = 0; i < daysInPreviousMonth; i++)
                    {
                        var currentDateInLastMonth = previousMonthStartDate.AddDays(i);

                        var filesCountsOnDay = reportsQueryPreviousMonth.Count(r => r.CreatedAt.Date == currentDateInLastMonth.Date);
                        var casesCountsOnDay = caseReportsQueryPreviousMonth.SelectMany(r => r.Cases).Count(c => c.CreatedAt.Date == currentDateInLastMonth.Date);
                        var finalizedsCountsOnDay = caseQueryPreviousMonth.Count(c => c.FinalizedDate.Value.Date == currentDateInLastMonth.Date);

                        reports.Add(new MonthlyReportDto()
                        {
                            FilesCounts = filesCountsOnDay,
                            CasesCounts = casesCountsOnDay,
                            FinalizedCounts = finalizedsCountsOnDay,
                            ConvertedCounts = reportQuery.SelectMany(r => r.Cases).Where(x => x.IsConverted == true && x.IsConvertedDate.Value.Date == currentDateInLastMonth).Count(),
                            DateTime = currentDateInLastMonth
                        });
                    }
                    break;

                // ((today.Month - 1) / 3 + 1 - 1) * 3 + 1 integer-divides the zero-based month by
                // 3 and maps it back to the first month of that quarter. For August (8), 7 / 3 =
                // 2, so the quarter starts in month 7.
                case "quarterly":

                    // Calculate the first month of the current quarter
                    int currentQuarterStartMonth = ((today.Month - 1) / 3 + 1 - 1) * 3 + 1;
                    var currentQuarterStart = new DateTime(today.Year, currentQuarterStartMonth, 1, 0, 0, 0, DateTimeKind.Utc);
                    // AddMonths(3) lands on the first of the next quarter, and one tick back gives
                    // the quarter's last instant.
                    var currentQuarterEnd = currentQuarterStart.AddMonths(3).AddTicks(-1);

                    var reportsQueryCurrentQuarter = reportQuery.Where(r => r.CreatedAt >= currentQuarterStart && r.CreatedAt <= currentQuarterEnd);
                    // Unlike the week, month and yearly branches, quarter cases are filtered by
                    // their own CreatedAt across all of the parent's reports. A case created this
                    // quarter on an older report is therefore counted.
                    var casesQueryCurrentQuarter = reportQuery
                        .SelectMany(r => r.Cases)
                        .Where(c => c.CreatedAt >= currentQuarterStart && c.CreatedAt <= currentQuarterEnd);
                    var finalizedCasesCurrentQuarter = reportQuery
                        .SelectMany(r => r.Cases)
                        .Where(c => c.Status == CaseStatuses.Finalized && c.FinalizedDate >= currentQuarterStart && c.FinalizedDate <= currentQuarterEnd);

                    // Three rows, one per month, each dated the first of its month. Each month
                    // window runs from midnight on the first to the last tick before the next
                    // first.
                    for (int i = 0; i < 3; i++)
                    {
                        var startOfMonth = currentQuarterStart.AddMonths(i);
                        var endOfMonth = startOfMonth.AddMonths(1).AddTicks(-1);

                        var filesCountsInMonth = reportsQueryCurrentQuarter
                            .Count(r => r.CreatedAt >= startOfMonth && r.CreatedAt <= endOfMonth);
                        var casesCountsInMonth = casesQueryCurrentQuarter
                            .Count(c => c.CreatedAt >= startOfMonth && c.CreatedAt <= endOfMonth);
                        var finalizedsCountsInMonth = finalizedCasesCurrentQuarter
                            .Count(c => c.FinalizedDate >= startOfMonth && c.FinalizedDate <= endOfMonth);

                        // Converted dates are compared as date parts against these bounds.
                        // endOfMonth is the month's last tick, so a midnight date on the month's
                        // last day still passes <=.
                        reports.Add(new MonthlyReportDto()
                        {
                            FilesCounts = filesCountsInMonth,
                            CasesCounts = casesCountsInMonth,
                            FinalizedCounts = finalizedsCountsInMonth,
                            ConvertedCounts = reportQuery
                                .SelectMany(r => r.Cases)
                                .Where(x => x.IsConverted == true && x.IsConvertedDate.Value.Date >= startOfMonth && x.IsConvertedDate.Value.Date <= endOfMonth)
                                .Count(),
                            DateTime = startOfMonth
                        });
                    }
                    break;

                case "lastquarter":

                    // Calculate the current quarter
                    int currentQuarter = (today.Month - 1) / 3 + 1;

                    // Calculate the first month and year of the last quarter
                    int lastQuarterYear = today.Year;
                    // currentQuarter runs 1 to 4, and stepping back one quarter gives start month
                    // (currentQuarter - 2) * 3 + 1. For a date in month 8 (quarter 3) this yields
                    // month 4.
                    int lastQuarterStartMonth = (currentQuarter - 2) * 3 + 1;
                    // In quarter 1 the formula gives -2. Adding 12 and taking a year off turns a
                    // February date into October of the previous year.
                    if (lastQuarterStartMonth <= 0)
                    {
                        lastQuarterStartMonth += 12;
                        lastQuarterYear--;
                    }

                    // Calculate the start and end dates of the last quarter
                    var previousQuarterStart = new DateTime(lastQuarterYear, lastQuarterStartMonth, 1, 0, 0, 0, DateTimeKind.Utc);
                    // The last instant of the quarter's third month. It stays correct across a
                    // year boundary because the start already carries the adjusted year.
                    var previousQuarterEnd = previousQuarterStart.AddMonths(3).AddTicks(-1);

                    var reportsQueryPreviousQuarter = reportQuery.Where(r => r.CreatedAt >= previousQuarterStart && r.CreatedAt <= previousQuarterEnd);
                    // Like the quarterly branch, cases are bounded by their own creation time
                    // across all of the parent's reports.
                    var casesQueryPreviousQuarter = reportQuery
                        .SelectMany(r => r.Cases)
                        .Where(c => c.CreatedAt >= previousQuarterStart && c.CreatedAt <= previousQuarterEnd);
                    var finalizedCasesPreviousQuarter = reportQuery
                        .SelectMany(r => r.Cases)
                        .Where(c => c.Status == CaseStatuses.Finalized && c.FinalizedDate >= previousQuarterStart && c.FinalizedDate <= previousQuarterEnd);

                    // Iterate through each month in the last quarter
                    for (int i = 0; i < 3; i++)
                    {
                        var startOfMonthInQuarter = previousQuarterStart.AddMonths(i);
                        var endOfMonthInQuarter = startOfMonthInQuarter.AddMonths(1).AddTicks(-1);

                        var filesCountsInMonth = reportsQueryPreviousQuarter.Count(r => r.CreatedAt >= startOfMonthInQuarter && r.CreatedAt <= endOfMonthInQuarter);
                        var casesCountsInMonth = casesQueryPreviousQuarter.Count(c => c.CreatedAt >= startOfMonthInQuarter && c.CreatedAt <= endOfMonthInQuarter);
                        var finalizedsCountsInMonth = finalizedCasesPreviousQuarter.Count(c => c.FinalizedDate >= startOfMonthInQuarter && c.FinalizedDate <= endOfMonthInQuarter);

                        reports.Add(new MonthlyReportDto()
                        {
                            FilesCounts = filesCountsInMonth,
                            CasesCounts = casesCountsInMonth,
                            FinalizedCounts = finalizedsCountsInMonth,
                            ConvertedCounts = reportQuery
                                .SelectMany(r => r.Cases)
                                .Where(x => x.IsConverted == true && x.IsConvertedDate.Value.Date >= startOfMonthInQuarter && x.IsConvertedDate.Value.Date <= endOfMonthInQuarter)
                                .Count(),
                            DateTime = startOfMonthInQuarter
                        });
                    }
                    break;

                case "yearly":


                    // Runs from January 1 of the current UTC year, Utc kind, through the last tick
                    // of December 31.
                    var currentYearStart = new DateTime(DateTime.UtcNow.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    var currentYearEnd = currentYearStart.AddYears(1).AddTicks(-1);

                    var reportsQueryCurrentYear = reportQuery.Where(r => r.CreatedAt >= currentYearStart && r.CreatedAt <= currentYearEnd);
                    var caseReportsQueryCurrentYear = reportQuery.Where(r => r.CreatedAt >= currentYearStart && r.CreatedAt <= currentYearEnd);
                    var finalizedCasesCurrentYear = reportQuery
                                       .SelectMany(r => r.Cases)
                                       .Where(c => c.Status == CaseStatuses.Finalized && c.FinalizedDate >= currentYearStart && c.FinalizedDate <= currentYearEnd);

                    for (int i = 0; i < 12; i++)
                    {
                        var startOfMonth = currentYearStart.AddMonths(i); // First day of each month of the year
                        // Truncating to .Date gives midnight on the month's last day. The counts
                        // below compare .Date values on both sides, so <= still includes that
                        // whole last day.
                        var endOfMonth = startOfMonth.AddMonths(1).AddTicks(-1).Date; // One day less than a month later

                        var filesCountsInMonth = reportsQueryCurrentYear.Count(r => r.CreatedAt.Date >= startOfMonth && r.CreatedAt.Date <= endOfMonth);
                        // Cases come only from reports created this year and are bucketed by the
                        // case's own creation month.
                        var casesCountsInMonth = caseReportsQueryCurrentYear.SelectMany(r => r.Cases).Count(c => c.CreatedAt.Date >= startOfMonth && c.CreatedAt.Date <= endOfMonth);
                        var finalizedsCountsInMonth = finalizedCasesCurrentYear.Count(c => c.FinalizedDate.Value.Date >= startOfMonth && c.FinalizedDate.Value.Date <= endOfMonth);

                        reports.Add(new MonthlyReportDto()
                        {
                            FilesCounts = filesCountsInMonth,
                            CasesCounts = casesCountsInMonth,
                            FinalizedCounts = finalizedsCountsInMonth,
                            ConvertedCounts = reportQuery.SelectMany(r => r.Cases).Where(x => x.IsConverted == true && x.IsConvertedDate.Value.Date >= startOfMonth && x.IsConvertedDate.Value.Date <= endOfMonth).Count(),
                            DateTime = startOfMonth
                        });
                    }
                    break;

                case "lastyear":

                    // Calculate the start and end dates of the previous year
                    DateTime last_Year_StartDate = new DateTime(today.Year - 1, 1, 1);
                    // Covers the previous calendar year, with the year taken from today's UTC
                    // date. The end is the last tick before January 1 of the current year; unlike
                    // yearly, both bounds are Unspecified kind.
                    DateTime last_Year_EndDate = new DateTime(today.Year, 1, 1).AddTicks(-1);

                    var reportsQuerylastY = reportQuery
                        .Where(r => r.CreatedAt >= last_Year_StartDate && r.CreatedAt <= last_Year_EndDate);
                    // Cases are bounded by their own CreatedAt across all of the parent's reports,
                    // as in the quarter branches, not only by reports created last year.
                    var casesQuerylastY = reportQuery.SelectMany(r => r.Cases)
                        .Where(c => c.CreatedAt >= last_Year_StartDate && c.CreatedAt <= last_Year_EndDate);
                    var caseQuerylastY = reportQuery.SelectMany(r => r.Cases)
                        .Where(c => c.Status == CaseStatuses.Finalized && c.FinalizedDate >= last_Year_StartDate && c.FinalizedDate <= last_Year_EndDate);

                    // Twelve rows, each dated the first of its month. Each window ends on the last
                    // tick before the next month starts.
                    for (int i = 0; i < 12; i++)
                    {
                        var startOfMonthInLastYear = last_Year_StartDate.AddMonths(i);
                        var endOfMonthInLastYear = startOfMonthInLastYear.AddMonths(1).AddTicks(-1);

                        var filesCountsInMonth = reportsQuerylastY.Count(r => r.CreatedAt >= startOfMonthInLastYear && r.CreatedAt <= endOfMonthInLastYear);
                        var casesCountsInMonth = casesQuerylastY.Count(c => c.CreatedAt >= startOfMonthInLastYear && c.CreatedAt <= endOfMonthInLastYear);
                        var finalizedsCountsInMonth = caseQuerylastY.Count(c => c.FinalizedDate >= startOfMonthInLastYear && c.FinalizedDate <= endOfMonthInLastYear);

                        reports.Add(new MonthlyReportDto()
                        {
                            FilesCounts = filesCountsInMonth,
                            CasesCounts = casesCountsInMonth,
                            FinalizedCounts = finalizedsCountsInMonth,
                            ConvertedCounts = reportQuery.SelectMany(r => r.Cases)
                                .Where(x => x.IsConverted == true && x.IsConvertedDate.Value.Date >= startOfMonthInLastYear && x.IsConvertedDate.Value.Date <= endOfMonthInLastYear)
                                .Count(),
                            DateTime = startOfMonthInLastYear
                        });
                    }
                    break;

                case "custom":

                    // The lower bound compares the full from value, while the upper bound compares
                    // the report's date part with to. A to at midnight therefore still admits
                    // reports created any time on that day. A null from or to makes the lifted
                    // comparison false, so nothing matches.
                    var reportsQueryCustom = reportQuery.Where(r => r.CreatedAt >= from && r.CreatedAt.Date <= to);
                    var finalizedCasesCustom = reportQuery
                                    .SelectMany(r => r.Cases)
                                    .Where(c => c.Status == CaseStatuses.Finalized && c.FinalizedDate >= from && c.FinalizedDate.Value.Date <= to);

                    // from.Value throws InvalidOperationException when from is null, so this
                    // branch requires from. customDate keeps from's time of day, and each step
                    // adds exactly one day.
                    var customDate = from.Value;

                    // A lifted comparison with a null to is false, so without to the loop never
                    // runs and the list comes back empty. The same happens when from is later than
                    // to.
                    while (customDate <= to)
                    {
                        var filesCountsOnDay = reportsQueryCustom.Count(r => r.CreatedAt.Date == customDate.Date);
                        // Cases per day are counted across all of the parent's reports by case
                        // creation date, not limited to reportsQueryCustom.
                        var casesCountsOnDay = reportQuery.SelectMany(r => r.Cases).Count(c => c.CreatedAt.Date == customDate.Date);
                        var finalizedsCountsOnDay = finalizedCasesCustom.Count(c => c.FinalizedDate.Value.Date == customDate.Date);

                        reports.Add(new MonthlyReportDto()
                        {
                            FilesCounts = filesCountsOnDay,
                            CasesCounts = casesCountsOnDay,
                            FinalizedCounts = finalizedsCountsOnDay,
                            ConvertedCounts = reportQuery.SelectMany(r => r.Cases).Where(x => x.IsConverted == true && x.IsConvertedDate.Value.Date == customDate).Count(),
                            DateTime = customDate
                        });

                        // Stepping a whole day keeps the time of day fixed. The counts match on
                        // customDate.Date, so each pass covers one calendar date.
                        customDate = customDate.AddDays(1);
                    }

                    break;

                default:

                    // Any unmatched type uses local DateTime.Now rather than UTC. The range spans
                    // eight local dates, from midnight seven days ago to the last tick of today.
                    DateTime llastWeekStart = DateTime.Now.Date.AddDays(-7);
                    DateTime llastWeekEnd = DateTime.Now.Date.AddDays(1).AddTicks(-1);

                    var reportsQueryLastSevenDays = reportQuery.Where(r => r.CreatedAt >= llastWeekStart && r.CreatedAt <= llastWeekEnd);
                    var caseReportsQueryLastSevenDays = reportQuery.Where(r => r.CreatedAt >= llastWeekStart && r.CreatedAt <= llastWeekEnd);
                    var finalizedCasesLastSevenDays = reportQuery
                                       .SelectMany(r => r.Cases)
                                       .Where(c => c.Status == CaseStatuses.Finalized && c.FinalizedDate >= llastWeekStart && c.FinalizedDate <= llastWeekEnd);

                    // Starting at i = 1 yields seven rows, from six days ago through today. The
                    // first date of the range is filtered in but never reported as a row.
                    for (int i = 1; i <= 7; i++)
                    {
                        DateTime currentDate = llastWeekStart.AddDays(i);
                        var filesCountsOnDay = reportsQueryLastSevenDays.Count(r => r.CreatedAt.Date == currentDate.Date);
                        var casesCountsOnDay = caseReportsQueryLastSevenDays.SelectMany(r => r.Cases).Count(c => c.CreatedAt.Date == currentDate.Date);
                        var finalizedsCountsOnDay = finalizedCasesLastSevenDays.Count(c => c.FinalizedDate.Value.Date == currentDate.Date);

                        reports.Add(new MonthlyReportDto()
                        {
                            FilesCounts = filesCountsOnDay,
                            CasesCounts = casesCountsOnDay,
                            FinalizedCounts = finalizedsCountsOnDay,
                            ConvertedCounts = (reportQuery.SelectMany(r => r.Cases)).Where(x => x.IsConverted == true && x.IsConvertedDate.Value.Date == currentDate).Count(),
                            DateTime = currentDate
                        });

                    }

                    break;
            }

            // Every branch appends its rows oldest first, so callers can plot the list in order
            // without sorting.
            return reports;
        }
    }
}

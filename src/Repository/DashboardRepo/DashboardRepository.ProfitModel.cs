/*
 * Builds dashboard time series of case status counts for one user's reports: how many cases were
 * qualified, unqualified or put on standby in each day or month of a chosen period. One filtered
 * report query is defined first and left unexecuted. Each period branch flattens it to cases,
 * narrows it to the period for each status date, then counts per bucket, so every Count or
 * dictionary build is a separate database round trip. Each bucket becomes one QualificationDto
 * appended to a shared list in chronological order, and that list is returned.
 */
using DataLayer.Dtos.Dashboard;
using GarsaLia.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DataLayer.Repository.DashboardRepo
{
    public partial class DashboardRepository : IDashboardRepository
    {
        /// <summary>
        /// Chooses a period from the case-insensitive type string and returns one entry per bucket.
        /// That is one entry for "daily" and "yesterday", and seven for "weekly", "lastweek" and
        /// unrecognized values. The month keys give one per day of the month, the quarter keys
        /// three, the year keys twelve, and "custom" one per day from from to to. Only "custom"
        /// reads from and to. A null type throws on ToLower before any query runs. Buckets without
        /// cases still appear with zero counts. The method awaits nothing, so its queries run
        /// synchronously despite the async signature.
        /// </summary>
        public async Task<List<QualificationDto>> GetProfitModelDashboardCounts(Guid parentId, string type, DateTime? from, DateTime? to)
        {
            // Shared result list; every branch appends its buckets in ascending time order, and it
            // stays empty only when the custom loop runs zero times.
            var data = new List<QualificationDto>();
            // Deferred query of reports whose template belongs to parentId and whose IsAvoided
            // flag is false or unset, with Cases included; every branch reuses it through
            // SelectMany, so these filters apply to all counts.
            var reportData = _context.Reports
                .Include(r => r.Cases)
                .Where(r =>
                    r.PoliceTemplate.UserId == parentId &&
                    (r.IsAvoided == false || r.IsAvoided == null)
                );

            // Adding a day, stepping back one tick and taking Date again returns to midnight:
            // 23:59:59.9999999 of the current UTC day truncates to 00:00. So today is simply the
            // current UTC calendar date, the anchor for most branches below.
            var today = DateTime.UtcNow.Date.AddDays(1).AddTicks(-1).Date;
            // Lower-casing makes keys case-insensitive, so "Weekly" and "WEEKLY" both match; any
            // other string falls through to default.
            switch (type.ToLower())
            {
                case "daily":
                    {
                        // Each status is counted in its own query by comparing the date part of
                        // its timestamp with today; the three timestamps are independent, so one
                        // case can add to more than one count.
                        var qualifyCount = reportData.SelectMany(c => c.Cases).Count(x => x.QualifiedDate.Value.Date == today);
                        var unqualifyCount = reportData.SelectMany(c => c.Cases).Count(x => x.UnQualifiedDate.Value.Date == today);
                        var standByCount = reportData.SelectMany(c => c.Cases).Count(x => x.StandByDate.Value.Date == today);
                        // The single entry is stamped with the local clock time from DateTime.Now,
                        // not with today's UTC date.
                        data.Add(new QualificationDto
                        {
                            QualifiedCounts = qualifyCount,
                            UnQualifiedCounts = unqualifyCount,
                            StandByCounts = standByCount,
                            DateTime = DateTime.Now
                        });
                    }
                    break;
                case "yesterday":
                    {
                        // Midnight of the previous UTC day; the HasValue guards below skip cases
                        // lacking that status date.
                        var yesterdayStart = DateTime.UtcNow.Date.AddDays(-1).Date;
                        var qualifyCount = reportData.SelectMany(c => c.Cases).Count(x => x.QualifiedDate.HasValue && x.QualifiedDate.Value.Date == yesterdayStart);
                        var unqualifyCount = reportData.SelectMany(c => c.Cases).Count(x => x.UnQualifiedDate.HasValue && x.UnQualifiedDate.Value.Date == yesterdayStart);
                        var standByCount = reportData.SelectMany(c => c.Cases).Count(x => x.StandByDate.HasValue && x.StandByDate.Value.Date == yesterdayStart);
                        // Stamped with yesterday's midnight, the day the counts refer to.
                        data.Add(new QualificationDto
                        {
                            QualifiedCounts = qualifyCount,
                            UnQualifiedCounts = unqualifyCount,
                            StandByCounts = standByCount,
                            DateTime = yesterdayStart
                        });
                    }
                    break;
                case "weekly":
                    {
                        // Shifts DayOfWeek so weeks start on Monday: Monday gives 0 and Wednesday
                        // 2, while Sunday gives -1, which the wrap below turns into 6 so Sunday
                        // closes the week.
                        int diffDays = (int)today.DayOfWeek - 1;
                        if (diffDays < 0)
                        {
                            diffDays += 7;
                        }
                        // Subtracting diffDays reaches this week's Monday, and the end is the next
                        // Monday minus one tick, the last instant of Sunday. On a Wednesday,
                        // diffDays is 2 and the range runs Monday to Sunday, including days not
                        // reached yet.
                        var currentWeekStart = today.AddDays(-diffDays).Date;
                        var currentWeekEnd = currentWeekStart.AddDays(7).AddTicks(-1);
                        // These filters stay deferred, so each per-day Count below re-queries the
                        // database, 21 queries for the week.
                        var currentWeekData = reportData.SelectMany(c => c.Cases)
                            .Where(x => x.QualifiedDate.Value.Date >= currentWeekStart && x.QualifiedDate.Value.Date <= currentWeekEnd);

                        var unqualifiedData = reportData.SelectMany(c => c.Cases)
                            .Where(x => x.UnQualifiedDate.Value.Date >= currentWeekStart && x.UnQualifiedDate.Value.Date <= currentWeekEnd);

                        var standBydata = reportData.SelectMany(c => c.Cases)
                            .Where(x => x.StandByDate.Value.Date >= currentWeekStart && x.StandByDate.Value.Date <= currentWeekEnd);


                        // Seven daily buckets Monday to Sunday, each stamped with that day's
                        // midnight.
                        for (int i = 0; i < 7; i++)
                        {

                            DateTime currentDate = currentWeekStart.AddDays(i);
                            var qualifyCount = currentWeekData.Count(r => r.QualifiedDate.Value.Date == currentDate.Date);
                            var unqualifyCount = unqualifiedData.Count(r => r.UnQualifiedDate.Value.Date == currentDate.Date);
                            var standByCount = standBydata.Count(r => r.StandByDate.Value.Date == currentDate.Date);


                            data.Add(new QualificationDto
                            {
                                QualifiedCounts = qualifyCount,
                                UnQualifiedCounts = unqualifyCount,
                                StandByCounts = standByCount,
                                DateTime = currentDate
                            });
                        }

                    }
                    break;
                case "lastweek":
                    {
                        // (DayOfWeek + 6) % 7 is the number of days since Monday, Monday 0 through
                        // Sunday 6. Subtracting seven more reaches the previous week's Monday, and
                        // subtracting one more reaches the Sunday before this week. On a Wednesday
                        // the offset is 2, so start is 9 days back and end 3 days back.
                        DateTime lastWeekStartDate = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 7);
                        // End is midnight of that Sunday, but the filters compare date parts, so
                        // cases later that Sunday still count.
                        DateTime lastWeekEndDate = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 1);
                        var lastWeekData = reportData.SelectMany(c => c.Cases).Where(x => x.QualifiedDate.HasValue &&
                       x.QualifiedDate.Value.Date >= lastWeekStartDate &&
                       x.QualifiedDate.Value.Date <= lastWeekEndDate);
                        var unqualifiedData = reportData.SelectMany(c => c.Cases).Where(x => x.UnQualifiedDate.HasValue &&
                      x.UnQualifiedDate.Value.Date >= lastWeekStartDate &&
                      x.UnQualifiedDate.Value.Date <= lastWeekEndDate);
                        var standBydata = reportData.SelectMany(c => c.Cases).Where(x => x.StandByDate.HasValue &&
                   x.StandByDate.Value.Date >= lastWeekStartDate &&
                   x.StandByDate.Value.Date <= lastWeekEndDate);

                        // Seven daily buckets from last Monday, each stamped with its day's
                        // midnight.
                        for (int i = 0; i < 7; i++)
                        {
                            var currentDate = lastWeekStartDate.AddDays(i);
                            var qualifyCount = lastWeekData.Count(r => r.QualifiedDate.Value.Date == currentDate.Date);
                            var unqualifyCount = unqualifiedData.Count(r => r.UnQualifiedDate.Value.Date == currentDate.Date);
                            var standByCount = standBydata.Count(r => r.StandByDate.Value.Date == currentDate.Date);

                            data.Add(new QualificationDto
                            {
                                QualifiedCounts = qualifyCount,
                                UnQualifiedCounts = unqualifyCount,
                                StandByCounts = standByCount,
                                DateTime = currentDate
                            });
                        }
                        break;
                    }
                case "monthly":
                    {
                        // Month start comes from DateTime.UtcNow directly and has unspecified
                        // Kind; the end is the next month's first instant minus one tick.
                        var currentMonthStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
                        var currentMonthEnd = currentMonthStart.AddMonths(1).AddTicks(-1);

                        var currentMonthQualify = reportData.SelectMany(c => c.Cases).Where(x => x.QualifiedDate.Value.Date >= currentMonthStart && x.QualifiedDate.Value.Date <= currentMonthEnd);
                        var currentMonthUnqualify = reportData.SelectMany(c => c.Cases).Where(x => x.UnQualifiedDate.Value.Date >= currentMonthStart && x.UnQualifiedDate.Value.Date <= currentMonthEnd);
                        var currentMonthStandBy = reportData.SelectMany(c => c.Cases).Where(x => x.StandByDate.Value.Date >= currentMonthStart && x.StandByDate.Value.Date <= currentMonthEnd);

                        // The first-to-last-tick span falls just short of the month length, so
                        // Days plus one gives the day count: a 30-day month spans 29 days
                        // 23:59:59.9999999, Days is 29, and the result is 30.
                        var numberOfDaysInMonth = (currentMonthEnd - currentMonthStart).Days + 1;


                        // One bucket per calendar day of the month, including days not yet
                        // reached.
                        for (int i = 0; i < numberOfDaysInMonth; i++)
                        {
                            var currentDate = currentMonthStart.AddDays(i);
                            var qualifyCount = currentMonthQualify.Count(r => r.QualifiedDate.Value.Date == currentDate.Date);
                            var unqualifyCount = currentMonthUnqualify.Count(r => r.UnQualifiedDate.Value.Date == currentDate.Date);
                            var standByCount = currentMonthStandBy.Count(r => r.StandByDate.Value.Date == currentDate.Date);

                            data.Add(new QualificationDto
                            {
                                QualifiedCounts = qualifyCount,
                                UnQualifiedCounts = unqualifyCount,
                                StandByCounts = standByCount,
                                DateTime = currentDate
                            });
                        }
                        break;
                    }
                case "lastmonth":
                    {
                        // Moving the first of this month back one month reaches the first of last
                        // month, and rolls into December of the prior year when today is in
                        // January.
                        var previousMonthStartDate = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
                        // The day before the first of this month is the previous month's last day
                        // at midnight; date-part comparisons keep that whole day in range.
                        var previousMonthEndDate = new DateTime(today.Year, today.Month, 1).AddDays(-1);


                        var previousMonthQualify = reportData.SelectMany(c => c.Cases).Where(x => x.QualifiedDate.HasValue &&
                                               x.QualifiedDate.Value.Date >= previousMonthStartDate &&
                                               x.QualifiedDate.Value.Date <= previousMonthEndDate);
                        var previousMonthUnqualify = reportData.SelectMany(c => c.Cases).Where(x => x.UnQualifiedDate.HasValue &&
                                              x.UnQualifiedDate.Value.Date >= previousMonthStartDate &&
                                              x.UnQualifiedDate.Value.Date <= previousMonthEndDate);
                        var previousMonthStandBy = reportData.SelectMany(c => c.Cases).Where(x => x.StandByDate.HasValue &&
                                 x.StandByDate.Value.Date >= previousMonthStartDate &&
                                 x.StandByDate.Value.Date <= previousMonthEndDate);
                        // Both ends are midnights here, so the span is a whole number of days: a
                        // 31-day month spans 30 days, giving 31 buckets.
                        var numberOfDaysInMonth = (previousMonthEndDate - previousMonthStartDate).Days + 1;
                        for (int i = 0; i < numberOfDaysInMonth; i++)
                        {
                            var currentDate = previousMonthStartDate.AddDays(i);

                            var qualifyCount = previousMonthQualify.Count(r => r.QualifiedDate.Value.Date == currentDate.Date);
                            var unqualifyCount = previousMonthUnqualify.Count(r => r.UnQualifiedDate.Value.Date == currentDate.Date);
                            var standByCount = previousMonthStandBy.Count(r => r.StandByDate.Value.Date == currentDate.Date);

                            data.Add(new QualificationDto
                            {
                                QualifiedCounts = qualifyCount,
                                UnQualifiedCounts = unqualifyCount,
                                StandByCounts = standByCount,
                                DateTime = currentDate
                            });
                        }
                        break;
                    }
                case "quarterly":
                    {
                        // Integer division maps months to quarters. Month 8 gives 7 / 3 + 1 = 3,
                        // and that quarter's first month is (3 - 1) * 3 + 1 = 7.
                        int currentQuater = (today.Month - 1) / 3 + 1;
                        int quateterStartMonth = (currentQuater - 1) * 3 + 1;
                        var currentQuarterStart = new DateTime(today.Year, quateterStartMonth, 1, 0, 0, 0, DateTimeKind.Utc);
                        var currentQuarterEnd = currentQuarterStart.AddMonths(3).AddTicks(-1);

                        var currentQuarterQualiy = reportData.SelectMany(c => c.Cases).Where(x => x.QualifiedDate.Value.Date >= currentQuarterStart && x.QualifiedDate.Value.Date <= currentQuarterEnd);
                        var currentQuarterUnqualiy = reportData.SelectMany(c => c.Cases).Where(x => x.UnQualifiedDate.Value.Date >= currentQuarterStart && x.UnQualifiedDate.Value.Date <= currentQuarterEnd);
                        var currentQuarterStandBy = reportData.SelectMany(c => c.Cases).Where(x => x.StandByDate.Value.Date >= currentQuarterStart && x.StandByDate.Value.Date <= currentQuarterEnd);
                        // Three monthly buckets, each stamped with its month's first day.
                        for (int i = 0; i < 3; i++)
                        {
                            var startOfMonth = currentQuarterStart.AddMonths(i);
                            var endOfMonth = startOfMonth.AddMonths(1).AddTicks(-1);
                            // Counts compare the whole nullable timestamp against the month
                            // bounds; a lifted comparison with null is false, so cases without
                            // that date never match.
                            var qualifyCount = currentQuarterQualiy.Count(r => r.QualifiedDate >= startOfMonth && r.QualifiedDate <= endOfMonth);
                            var unqualifyCount = currentQuarterUnqualiy.Count(r => r.UnQualifiedDate >= startOfMonth && r.UnQualifiedDate <= endOfMonth);
                            var standByCount = currentQuarterStandBy.Count(r => r.StandByDate >= startOfMonth && r.StandByDate <= endOfMonth);
                            data.Add(new QualificationDto
                            {
                                QualifiedCounts = qualifyCount,
                                UnQualifiedCounts = unqualifyCount,
                                StandByCounts = standByCount,
                                DateTime = startOfMonth
                            });
                        }

                        break;
                    }
                case "lastquarter":
                    {
                        var currentQuater = (today.Month - 1) / 3 + 1;
                        var previousQuarterYear = today.Year;
                        // Start month of the previous quarter, three months before the current
                        // quarter's start; in quarter 1 it is (1 - 2) * 3 + 1 = -2.
                        int previousQuarterStartMonth = (currentQuater - 2) * 3 + 1;

                        // A non-positive month means the previous quarter lies in the prior year:
                        // -2 + 12 = 10, so a February date yields October through December of last
                        // year.
                        if (previousQuarterStartMonth <= 0)
                        {
                            previousQuarterStartMonth += 12;
                            previousQuarterYear--;
                        }

                        var previousQuarterStart = new DateTime(previousQuarterYear, previousQuarterStartMonth, 1, 0, 0, 0, DateTimeKind.Utc);
                        var previousQuarterEnd = previousQuarterStart.AddMonths(3).AddTicks(-1);

                        var previousQuarterQualiy = reportData.SelectMany(c => c.Cases).Where(x => x.QualifiedDate.HasValue && x.QualifiedDate.Value.Date >= previousQuarterStart && x.QualifiedDate.Value.Date <= previousQuarterEnd);
                        var previousQuarterUnqualiy = reportData.SelectMany(c => c.Cases).Where(x => x.UnQualifiedDate.HasValue && x.UnQualifiedDate.Value.Date >= previousQuarterStart && x.UnQualifiedDate.Value.Date <= previousQuarterEnd);
                        var previousQuarterStandBy = reportData.SelectMany(c => c.Cases).Where(x => x.StandByDate.HasValue && x.StandByDate.Value.Date >= previousQuarterStart && x.StandByDate.Value.Date <= previousQuarterEnd);
                        for (int i = 0; i < 3; i++)
                        {
                            var startOfMonth = previousQuarterStart.AddMonths(i);
                            var endOfMonth = startOfMonth.AddMonths(1).AddTicks(-1);
                            // Per-month counts compare date parts against the month bounds; the
                            // HasValue checks in the filters above keep null dates out.
                            var qualifyCount = previousQuarterQualiy.Count(r => r.QualifiedDate.Value.Date >= startOfMonth && r.QualifiedDate.Value.Date <= endOfMonth);
                            var unqualifyCount = previousQuarterUnqualiy.Count(r => r.UnQualifiedDate.Value.Date >= startOfMonth && r.UnQualifiedDate.Value.Date <= endOfMonth);
                            var standByCount = previousQuarterStandBy.Count(r => r.StandByDate.Value.Date >= startOfMonth && r.StandByDate.Value.Date <= endOfMonth);
                            data.Add(new QualificationDto
                            {
                                QualifiedCounts = qualifyCount,
                                UnQualifiedCounts = unqualifyCount,
                                StandByCounts = standByCount,
                                DateTime = startOfMonth
                            });
                        }
                        break;
                    }
                case "yearly":
                    {
                        // January 1 of the current UTC year with Kind Utc through the last tick of
                        // December 31.
                        var currentYearStart = new DateTime(DateTime.UtcNow.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        var currentYearEnd = currentYearStart.AddYears(1).AddTicks(-1);

                        var currentYearQualiy = reportData.SelectMany(c => c.Cases).Where(x => x.QualifiedDate.Value.Date >= currentYearStart && x.QualifiedDate.Value.Date <= currentYearEnd);
                        var currentYearUnqualiy = reportData.SelectMany(c => c.Cases).Where(x => x.UnQualifiedDate.Value.Date >= currentYearStart && x.UnQualifiedDate.Value.Date <= currentYearEnd);
                        var currentYearStandBy = reportData.SelectMany(c => c.Cases).Where(x => x.StandByDate.Value.Date >= currentYearStart && x.StandByDate.Value.Date <= currentYearEnd);
                        // Twelve monthly buckets January to December, including months not yet
                        // reached.
                        for (int i = 0; i < 12; i++)
                        {
                            var startOfMonth = currentYearStart.AddMonths(i);
                            var endOfMonth = startOfMonth.AddMonths(1).AddTicks(-1);
                            var qualifyCount = currentYearQualiy.Count(r => r.QualifiedDate >= startOfMonth && r.QualifiedDate <= endOfMonth);
                            var unqualifyCount = currentYearUnqualiy.Count(r => r.UnQualifiedDate >= startOfMonth && r.UnQualifiedDate <= endOfMonth);
                            var standByCount = currentYearStandBy.Count(r => r.StandByDate >= startOfMonth && r.StandByDate <= endOfMonth);
                            data.Add(new QualificationDto
                            {
                                QualifiedCounts = qualifyCount,
                                UnQualifiedCounts = unqualifyCount,
                                StandByCounts = standByCount,
                                DateTime = startOfMonth
                            });
                        }
                        break;
                    }
                case "lastyear":
                    {
                        // Previous calendar year; the end is midnight of December 31, but the
                        // filters compare date parts, so all of that day counts.
                        var last_Year_StartDate = new DateTime(today.Year - 1, 1, 1);
                        var last_Year_EndDate = new DateTime(today.Year - 1, 12, 31);


                        var previourYearQualiy = reportData.SelectMany(c => c.Cases).Where(x => x.QualifiedDate.HasValue && x.QualifiedDate.Value.Date >= last_Year_StartDate && x.QualifiedDate.Value.Date <= last_Year_EndDate);
                        var previourYearUnqualiy = reportData.SelectMany(c => c.Cases).Where(x => x.UnQualifiedDate.HasValue && x.UnQualifiedDate.Value.Date >= last_Year_StartDate && x.UnQualifiedDate.Value.Date <= last_Year_EndDate);
                        var previourYearStandBy = reportData.SelectMany(c => c.Cases).Where(x => x.StandByDate.HasValue && x.StandByDate.Value.Date >= last_Year_StartDate && x.StandByDate.Value.Date <= last_Year_EndDate);
                        for (int i = 0; i < 12; i++)
                        {
                            var startOfMonth = last_Year_StartDate.AddMonths(i);
                            var endOfMonth = startOfMonth.AddMonths(1).AddTicks(-1);

                            // Each month is bounded by its first day and the tick before the next
                            // month, checked against the full timestamp.
                            var qualifyCount = previourYearQualiy.Count(r => r.QualifiedDate >= startOfMonth && r.QualifiedDate <= endOfMonth);
                            var unqualifyCount = previourYearUnqualiy.Count(r => r.UnQualifiedDate >= startOfMonth && r.UnQualifiedDate <= endOfMonth);
                            var standByCount = previourYearStandBy.Count(r => r.StandByDate >= startOfMonth && r.StandByDate <= endOfMonth);
                            data.Add(new QualificationDto
                            {
                                QualifiedCounts = qualifyCount,
                                UnQualifiedCounts = unqualifyCount,
                                StandByCounts = standByCount,
                                DateTime = startOfMonth
                            });
                        }
                        break;
                    }
                case "custom":
                    {
                        // The lower bound compares the full timestamp with from, so a from
                        // carrying a time of day drops earlier cases on its first day. The upper
                        // bound compares only the date part with to. If either bound is null, the
                        // lifted comparison is false and nothing matches.
                        var qualifiedData = reportData.SelectMany(c => c.Cases).Where(x => x.QualifiedDate >= from && x.QualifiedDate.Value.Date <= to);
                        var unqualifiedData = reportData.SelectMany(c => c.Cases).Where(x => x.UnQualifiedDate >= from && x.UnQualifiedDate.Value.Date <= to);
                        var standByData = reportData.SelectMany(c => c.Cases).Where(x => x.StandByDate >= from && x.StandByDate.Value.Date <= to);

                        // Grouping by date part and building a dictionary runs one query per
                        // status for the whole range, rather than one per day; days without cases
                        // get no key.
                        var qualifiedByDay = qualifiedData
                            .GroupBy(r => r.QualifiedDate.Value.Date)
                            .Select(g => new { Day = g.Key, Count = g.Count() })
                            .ToDictionary(g => g.Day, g => g.Count);
                        var unqualifiedByDay = unqualifiedData
                            .GroupBy(r => r.UnQualifiedDate.Value.Date)
                            .Select(g => new { Day = g.Key, Count = g.Count() })
                            .ToDictionary(g => g.Day, g => g.Count);
                        var standByByDay = standByData
                            .GroupBy(r => r.StandByDate.Value.Date)
                            .Select(g => new { Day = g.Key, Count = g.Count() })
                            .ToDictionary(g => g.Day, g => g.Count);

                        // from.Value throws when from is null. The loop keeps from's time of day:
                        // from at day 1 10:00 and to at day 3 00:00 gives buckets for days 1 and 2
                        // only. A null to, or a to before from, produces no buckets.
                        for (var currentDate = from.Value; currentDate <= to; currentDate = currentDate.AddDays(1))
                        {
                            // TryGetValue leaves the out value at 0 when the day has no key, so
                            // missing days report zero; lookups use the date part because keys are
                            // midnights.
                            qualifiedByDay.TryGetValue(currentDate.Date, out var qualifyCount);
                            unqualifiedByDay.TryGetValue(currentDate.Date, out var unqualifyCount);
                            standByByDay.TryGetValue(currentDate.Date, out var standByCount);

                            // Stamped with the loop value, which carries from's time of day.
                            data.Add(new QualificationDto
                            {
                                QualifiedCounts = qualifyCount,
                                UnQualifiedCounts = unqualifyCount,
                                StandByCounts = standByCount,
                                DateTime = currentDate
                            });
                        }
                        break;
                    }
                default:
                    {

                        // Rolling window on local time: start is exactly seven days before now,
                        // time of day included, and end is the last tick of local today.
                        var currentWeekStart = DateTime.Now.AddDays(-7);
                        var currentWeekEnd = DateTime.Now.Date.AddDays(1).AddTicks(-1);


                        // Comparing a case's midnight date with a start that has a time of day
                        // leaves out the day seven days back unless now is exactly midnight.
                        var currentWeekData = reportData.SelectMany(c => c.Cases).Where(x => x.QualifiedDate.Value.Date >= currentWeekStart && x.QualifiedDate.Value.Date <= currentWeekEnd);

                        var unqualifiedData = reportData.SelectMany(c => c.Cases).Where(x => x.UnQualifiedDate.Value.Date >= currentWeekStart && x.UnQualifiedDate.Value.Date <= currentWeekEnd);

                        var standBydata = reportData.SelectMany(c => c.Cases).Where(x => x.StandByDate.Value.Date >= currentWeekStart && x.StandByDate.Value.Date <= currentWeekEnd);


                        // i runs 1 to 7, so the buckets cover the six previous days and today,
                        // each stamped with the current local time of day on that date.
                        for (int i = 1; i <= 7; i++)
                        {

                            DateTime currentDate = currentWeekStart.AddDays(i);
                            var qualifyCount = currentWeekData.Count(r => r.QualifiedDate.Value.Date == currentDate.Date);
                            var unqualifyCount = unqualifiedData.Count(r => r.UnQualifiedDate.Value.Date == currentDate.Date);
                            var standByCount = standBydata.Count(r => r.StandByDate.Value.Date == currentDate.Date);


                            data.Add(new QualificationDto
                            {
                                QualifiedCounts = qualifyCount,
                                UnQualifiedCounts = unqualifyCount,
                                StandByCounts = standByCount,
                                DateTime = currentDate
                            });
                        }
                    }
                    break;


            }

            // Entries come back in chronological order within the chosen period.
            return data;
        }


    }
}

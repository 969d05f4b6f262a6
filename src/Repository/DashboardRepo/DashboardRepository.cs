/*
 * Builds the dashboard figures for one account. DashboardStats wraps GetDashboardStats in a
 * status-coded ResponseType. GetDashboardStats first resolves the account to the top-level owner
 * whose id keys every query. It then fills one GlobalDashboardDto section by section: it starts
 * from the object GetFilesCountStats returns and adds per-period case totals, per-qualification
 * counts, the three newest reports and a summary of upload, case and finalization counts. Every
 * section except GetRecentFiles reads the same period keyword and works out its own date window
 * from the clock or from the given from and to. Any exception travels back up to DashboardStats,
 * which answers 500.
 */
using DataLayer.Dtos.Dashboard;
using DataLayer.Utils.TokenClaims;
using DataLayer.Utils;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Stripe;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace DataLayer.Repository.DashboardRepo
{
    public partial class DashboardRepository : IDashboardRepository
    {
        /// <summary>
        /// The single context behind every query in this class. GetDashboardStats awaits its
        /// sections one at a time, which matters because an Entity Framework Core context does not
        /// allow a second operation to start while another is still running on it.
        /// </summary>
        private readonly PrmsDbContext _context;
        private readonly IJwtToken _jwtToken;
        /// <summary>
        /// Only stores the two dependencies; no query runs until a method is called.
        /// </summary>
        public DashboardRepository(PrmsDbContext context, IJwtToken jwtToken)
        {
            _context = context;
            _jwtToken = jwtToken;
        }


        /// <summary>
        /// 200 with "Data found" and the dashboard; 500 with the error's message when any part of
        /// GetDashboardStats fails, an unknown user included.
        /// </summary>
        public async Task<ResponseType> DashboardStats(string type, DateTime? from, DateTime? to, Guid? userId)
        {
            // Every exception from GetDashboardStats is caught below, whether it is an unknown
            // user, a null type keyword or a failed query, so callers get a ResponseType rather
            // than an exception.
            try
            {
                var data = await GetDashboardStats(type, from, to, userId);

                // Data carries the whole dashboard as a one-element array, so a client reads every
                // figure from the first item.
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Data found",
                    Data = new[]
                    {
                        data
                    }
                };
            }
            catch (Exception ex)
            {
                // Only the message is returned. The stack trace and any inner exception are not
                // passed on, so the real cause can lie deeper than Title shows.
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }
        }

        /// <summary>
        /// Resolves the owning account, then assembles the dashboard in a fixed order. The type
        /// keyword goes unchanged to every section except GetFilesCountStats, which gets its own
        /// period name, and from and to only matter where a section takes its "custom" branch.
        /// Example: "Weekly" becomes "Current_Week" for the file counts, while the other sections
        /// lower-case it themselves and take their "weekly" branch. A null type throws at ToLower
        /// and ends as a 500 response.
        /// </summary>
        public async Task<GlobalDashboardDto> GetDashboardStats(string type, DateTime? from, DateTime? to, Guid? userId)
        {

            try
            {
                // FindAsync looks the user up by primary key, and it can answer from an entity the
                // context already tracks without going to the database.
                var user = await _context.Users.FindAsync(userId);
                // An account with a ParentId reports on its parent's data, and a top-level account
                // reports on its own, so everyone in one organisation sees the same figures. If
                // FindAsync returns null, the dereference throws, and the catch below passes that
                // on.
                Guid parentId = user!.ParentId == null ? user.Id : user.ParentId.Value;


                // GetFilesCountStats creates the response object, so it must run before the other
                // sections are attached to it. It knows the same periods by its own names.
                var response = await GetFilesCountStats(type.ToLower() switch
                {
                    "daily" => "Today", "yesterday" => "Yesterday", "weekly" => "Current_Week", "lastweek" => "Last_Week",
                    "monthly" => "Current_Month", "lastmonth" => "Previous_Month", "quarterly" => "Current_Quarter",
                    "lastquarter" => "Previous_Quarter", "yearly" => "Current_Year", "lastyear" => "Last_Year", _ => type,
                }, from, to, parentId);

                // Sections are awaited one after another on the shared context. The case totals
                // are then sorted by calendar day, so the list ends up in date order even in
                // branches whose query does not order, such as "daily" and "yesterday". Ties
                // cannot arise, because each branch groups by a distinct day or month.
                response.MonthlyReport = await GetMonthlyStats(type, from, to, parentId);
                response.MonthlyReport.Sort((x, y) => DateTime.Compare(x.DateTime.Date, y.DateTime.Date));
                // Recent files take no period, so this section is the same for every type keyword.
                response.RecentFiles = await GetRecentFiles(parentId);
                response.Qualification = await GetQualificationStats(type, from, to, parentId);
                // The qualification buckets are sorted the same way. The "monthly" branch orders
                // its groups before projecting, and this sort puts every branch into date order
                // whatever its query did.
                response.Qualification.Sort((x, y) => DateTime.Compare(x.DateTime.Date, y.DateTime.Date));
                // The summary counts come last. They run synchronous queries, so this await
                // finishes without yielding.
                response.MonthlyReportDetail = await GetMonthlyReportDetail(type,from,to,parentId);


                return response;
            }
            catch (Exception)
            {

                // Any exception in any of the sub-queries ends here and is passed on, so
                // DashboardStats answers 500 with its message.
                throw;
            }
        }
        /// <summary>
        /// Counts three figures for one period: the owner's non-avoided reports created in it,
        /// their cases created in it, and their cases finalized in it. Each branch computes an
        /// inclusive window and compares calendar dates against it. Each Count call is its own
        /// database query, run synchronously when reached, so every call makes three round trips.
        /// The method contains no await, so the returned task is already complete.
        /// </summary>
        private async Task<MonthlyReportDetailDto> GetMonthlyReportDetail(string type, DateTime? from, DateTime? to, Guid parentId)
        {
            
            // Starts with default counts. The switch below always replaces all three fields,
            // because default catches every keyword that is not listed.
            MonthlyReportDetailDto model = new MonthlyReportDetailDto();

            // A report belongs to the owner through its police template. IsAvoided true excludes a
            // report, while false and null both keep it. This is only a query definition, and each
            // Count below runs it afresh.
            var baseQuery = _context.Reports
                .Where(r => r.PoliceTemplate.UserId == parentId && (r.IsAvoided==false || r.IsAvoided==null))
                .Include(r => r.Cases);


                // Adding a day, stepping back one tick and taking Date again lands back on the
                // start of the current UTC day. So today equals DateTime.UtcNow.Date, midnight
                // UTC.
                DateTime today = DateTime.UtcNow.Date.AddDays(1).AddTicks(-1).Date;

                // The keyword is matched lower-cased, so "Weekly" and "weekly" take the same
                // branch, and any keyword not listed falls to default.
                switch (type.ToLower())
                {
                    case "daily":
                        int uploadedFilesDaily = baseQuery.Count(r => r.CreatedAt.Date == today);

                         // Only cases of the filtered reports are seen, so a case on an avoided
                         // report is never counted, even if it was created today.
                         var daily = baseQuery.SelectMany(c => c.Cases).Count(x => x.CreatedAt.Date == today);

                         // Finalized cases go by FinalizedDate, not by creation date. A case
                         // created last month and finalized today counts here but not in the
                         // reported count above.
                         var finalizedDaily = baseQuery.SelectMany(c => c.Cases).Count(x => x.FinalizedDate!.Value.Date == today);
                         model.UploadedFilesCount = uploadedFilesDaily;
                         model.ReportedCasesCount =daily;
                         model.FinalizedDocumnetsCount = finalizedDaily;
                        break;

                case "yesterday":
                    // Midnight UTC of the previous day. AddDays carries months and years, so on
                    // the first day of a month this is the last day of the month before.
                    DateTime yesterdayStart = DateTime.UtcNow.Date.AddDays(-1).Date;

                    int uploadedFilesY = baseQuery.Count(r => r.CreatedAt.Date == yesterdayStart);

                    var yesterdaycases = baseQuery.SelectMany(c => c.Cases).Count(x => x.CreatedAt.Date == yesterdayStart);

                    // HasValue is tested first, so cases that were never finalized drop out before
                    // their date is compared.
                    var finalizedYesterday = baseQuery.SelectMany(c => c.Cases).Count(x => x.FinalizedDate.HasValue && x.FinalizedDate.Value.Date == yesterdayStart);

                    model.UploadedFilesCount = uploadedFilesY;
                    model.ReportedCasesCount = yesterdaycases;
                    model.FinalizedDocumnetsCount = finalizedYesterday;
                    break;

                    case "weekly":
                        // Calculate the start of the current week (Monday) and end of the current week (Sunday)
                        int daysSinceMonday = ((int)today.DayOfWeek - 1 + 7) % 7;
                        DateTime currentWeekStart = today.AddDays(-daysSinceMonday).Date;
                        // The end is the last tick of Sunday. The tests compare calendar dates, a
                        // midnight value, against it, so records dated that Sunday pass the <=
                        // test and the window is the seven full days Monday to Sunday.
                        DateTime currentWeekEnd = currentWeekStart.AddDays(7).AddTicks(-1);

                        // A report and its cases are dated independently. A case created this week
                        // on a report uploaded last week raises the case count but not the file
                        // count.
                        int uploadedFilesWeekly = baseQuery.Count(r => r.CreatedAt.Date >= currentWeekStart && r.CreatedAt.Date <= currentWeekEnd);

                        int weekly = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.CreatedAt.Date >= currentWeekStart && x.CreatedAt.Date <= currentWeekEnd);

                        int finalizedWeekly = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.FinalizedDate!.Value.Date >= currentWeekStart && x.FinalizedDate.Value.Date <= currentWeekEnd);

                    model.UploadedFilesCount = uploadedFilesWeekly;
                    model.ReportedCasesCount = weekly;
                    model.FinalizedDocumnetsCount = finalizedWeekly;
                        break;

                    case "lastweek":
                        // Example for a Wednesday (DayOfWeek 3): the start is today minus 9 days,
                        // the previous Monday. The end below is today minus 3 days, the Sunday
                        // just past. On a Sunday (DayOfWeek 0), (0 + 6) % 7 = 6 days since Monday,
                        // so the range is today minus 13 through today minus 7.
                        DateTime lastWeekStartDate = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 7);
                        DateTime lastWeekEndDate = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 1);

                        // Both ends are midnight values and the tests use <=, so every record
                        // dated from that Monday through that Sunday is included.
                        int uploadedFilesLastWeek = baseQuery.Count(r => r.CreatedAt.Date >= lastWeekStartDate && r.CreatedAt.Date <= lastWeekEndDate);

                        int lastWeek = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.CreatedAt.Date >= lastWeekStartDate && x.CreatedAt.Date <= lastWeekEndDate);

                        int finalizedLastWeek = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.FinalizedDate.HasValue && x.FinalizedDate.Value.Date >= lastWeekStartDate && x.FinalizedDate.Value.Date <= lastWeekEndDate);

                    model.UploadedFilesCount = uploadedFilesLastWeek;
                    model.ReportedCasesCount = lastWeek;
                    model.FinalizedDocumnetsCount = finalizedLastWeek;

                        break;
                    case "monthly":
                        // Calculate the start of the current month (first day of the current month)
                        DateTime currentMonthStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);

                        // Calculate the end of the current month (first day of the next month minus 1 tick)
                        DateTime currentMonthEnd = currentMonthStart.AddMonths(1).AddTicks(-1);

                        // The month comes from DateTime.UtcNow, like today. Example: in month 3
                        // the window runs from the first of month 3 to the last tick of its final
                        // day, so records dated on any day of month 3 count, whatever the month's
                        // length.
                        int uploadedFilesMonthly = baseQuery.Count(r => r.CreatedAt.Date >= currentMonthStart && r.CreatedAt.Date <= currentMonthEnd);

                        int monthly = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.CreatedAt.Date >= currentMonthStart &&
                            x.CreatedAt.Date <= currentMonthEnd);

                        int finalizedMonthly = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.FinalizedDate!.Value.Date >= currentMonthStart &&
                            x.FinalizedDate.Value.Date <= currentMonthEnd);

                    model.UploadedFilesCount = uploadedFilesMonthly;
                    model.ReportedCasesCount = monthly;
                    model.FinalizedDocumnetsCount = finalizedMonthly;
                        break;

                    case "lastmonth":
                        // In month 1 the start steps back to month 12 of the previous year, and
                        // the end is the day before the first of month 1, day 31 of month 12.
                        // AddMonths and AddDays carry the year, so no special case is needed. The
                        // end is a midnight value compared with <=, so the last day is fully
                        // included.
                        DateTime previousMonthStartDate = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
                        DateTime previousMonthEndDate = new DateTime(today.Year, today.Month, 1).AddDays(-1);

                        int uploadedFilesLastMonth = baseQuery.Count(r => r.CreatedAt.Date >= previousMonthStartDate && r.CreatedAt.Date <= previousMonthEndDate);

                        int lastMonth = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.CreatedAt.Date >= previousMonthStartDate &&
                            x.CreatedAt.Date <= previousMonthEndDate);

                        int finalizedLastMonth = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.FinalizedDate.HasValue && x.FinalizedDate.Value.Date >= previousMonthStartDate &&
                            x.FinalizedDate.Value.Date <= previousMonthEndDate);

                    model.UploadedFilesCount = uploadedFilesLastMonth;
                    model.ReportedCasesCount = lastMonth;
                    model.FinalizedDocumnetsCount = finalizedLastMonth;
                        break;

                    case "quarterly":
                        // Works out the quarter from the month. Month 5 gives 4 / 3 + 1 = 2 and
                        // startMonth (2 − 1) × 3 + 1 = 4, so the window runs from the first of
                        // month 4 to the last tick before month 7.
                        int currentQuarter = (today.Month - 1) / 3 + 1;
                        int startMonth = (currentQuarter - 1) * 3 + 1;
                        DateTime currentQuarterStart = new DateTime(today.Year, startMonth, 1, 0, 0, 0, DateTimeKind.Utc);
                        DateTime currentQuarterEnd = currentQuarterStart.AddMonths(3).AddTicks(-1);

                        int uploadedFilesQuarterly = baseQuery.Count(r => r.CreatedAt.Date >= currentQuarterStart && r.CreatedAt.Date <= currentQuarterEnd);

                        int quarterly = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.CreatedAt.Date >= currentQuarterStart && x.CreatedAt.Date <= currentQuarterEnd);

                        int finalizedQuarterly = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.FinalizedDate!.Value.Date >= currentQuarterStart && x.FinalizedDate.Value.Date <= currentQuarterEnd);

                    model.UploadedFilesCount = uploadedFilesQuarterly;
                    model.ReportedCasesCount = quarterly;
                    model.FinalizedDocumnetsCount = finalizedQuarterly;
                        break;

                    case "lastquarter":
                        int lastQuarterCurrent = (today.Month - 1) / 3 + 1;
                        int lastQuarterStartYear = today.Year; // Track the correct year
                        // One quarter back can fall in the previous year. In month 2 the current
                        // quarter is 1, giving (1 − 2) × 3 + 1 = −2, which the check below turns
                        // into month 10 of the previous year. In month 8, quarter 3 gives month 4
                        // directly.
                        int lastQuarterStartMonth = (lastQuarterCurrent - 2) * 3 + 1;

                        if (lastQuarterStartMonth <= 0)
                        {
                            lastQuarterStartMonth += 12;
                            lastQuarterStartYear--;
                        }

                        DateTime previousQuarterStart = new DateTime(lastQuarterStartYear, lastQuarterStartMonth, 1, 0, 0, 0, DateTimeKind.Utc);
                        DateTime previousQuarterEnd = previousQuarterStart.AddMonths(3).AddTicks(-1);


                        int uploadedFilesLastQuarter = baseQuery.Count(r => r.CreatedAt.Date >= previousQuarterStart && r.CreatedAt.Date <= previousQuarterEnd);

                        int lastQuarter = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.CreatedAt.Date >= previousQuarterStart &&
                            x.CreatedAt.Date <= previousQuarterEnd);

                        int finalizedLastQuarter = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.FinalizedDate.HasValue && x.FinalizedDate.Value.Date >= previousQuarterStart &&
                            x.FinalizedDate.Value.Date <= previousQuarterEnd);

                    model.UploadedFilesCount = uploadedFilesLastQuarter;
                    model.ReportedCasesCount = lastQuarter;
                    model.FinalizedDocumnetsCount = finalizedLastQuarter;

                        break;

                    case "yearly":
                        // Runs from the first tick of the current UTC year to the last tick before
                        // the next one, so every date in the year passes both tests.
                        DateTime currentYearStart = new DateTime(DateTime.UtcNow.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        DateTime currentYearEnd = currentYearStart.AddYears(1).AddTicks(-1);

                        int uploadedFilesYearly = baseQuery.Count(r => r.CreatedAt.Date >= currentYearStart && r.CreatedAt.Date <= currentYearEnd);

                        int yearly = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.CreatedAt.Date >= currentYearStart &&
                            x.CreatedAt.Date <= currentYearEnd);

                        int finalizedYearly = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.FinalizedDate!.Value.Date >= currentYearStart &&
                            x.FinalizedDate.Value.Date <= currentYearEnd);

                    model.UploadedFilesCount = uploadedFilesYearly;
                    model.ReportedCasesCount = yearly;
                    model.FinalizedDocumnetsCount = finalizedYearly;
                    break;

                    case "lastyear":
                        // Day 1 of month 1 to day 31 of month 12 of the previous year, both at
                        // midnight. Since dates are compared with <=, the whole final day counts.
                        DateTime last_Year_StartDate = new DateTime(today.Year - 1, 1, 1);
                        DateTime last_Year_EndDate = new DateTime(today.Year - 1, 12, 31);

                        int uploadedFilesLastYear = baseQuery.Count(r => r.CreatedAt.Date >= last_Year_StartDate && r.CreatedAt.Date <= last_Year_EndDate);

                        int lastYear = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.CreatedAt.Date >= last_Year_StartDate &&
                            x.CreatedAt.Date <= last_Year_EndDate);

                        int finalizedLastYear = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.FinalizedDate.HasValue && x.FinalizedDate.Value.Date >= last_Year_StartDate &&
                            x.FinalizedDate.Value.Date <= last_Year_EndDate);

                    model.UploadedFilesCount = uploadedFilesLastYear;
                    model.ReportedCasesCount = lastYear;
                    model.FinalizedDocumnetsCount = finalizedLastYear;

                        break;

                    case "custom":
                        // from and to arrive from the caller unchanged. Each record's date is a
                        // midnight value, so to includes its whole day whatever its time, while
                        // from includes its own day only when it is itself a midnight value. If
                        // from or to is null, the comparison with it matches nothing, so the
                        // counts are zero.
                        int uploadedFilesCustom = baseQuery.Count(r => r.CreatedAt.Date >= from && r.CreatedAt.Date <= to);
                        int custom = baseQuery.SelectMany(c => c.Cases).Count(x => x.CreatedAt.Date >= from && x.CreatedAt.Date <= to);
                        int finalizedCustom = baseQuery.SelectMany(c => c.Cases).Count(x => x.FinalizedDate!.Value.Date >= from && x.FinalizedDate.Value!.Date <= to);

                    model.UploadedFilesCount = uploadedFilesCustom;
                    model.ReportedCasesCount = custom;
                    model.FinalizedDocumnetsCount = finalizedCustom;

                        break;
                    default:
                        // For any unlisted keyword, the window starts seven days before the
                        // current local time, not UTC and not cut to a date. It ends at the last
                        // tick of today's local date.
                        DateTime llastWeekStart = DateTime.Now.AddDays(-7);
                        DateTime llastWeekEnd = DateTime.Now.Date.AddDays(1).AddTicks(-1);

                        var uploadedFilesLastSevenDays = baseQuery.Count(r => r.CreatedAt.Date >= llastWeekStart && r.CreatedAt.Date <= llastWeekEnd);
                        int lastSevenDays = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.CreatedAt.Date >= llastWeekStart &&
                            x.CreatedAt.Date <= llastWeekEnd);

                        int finalizedLastSevenDays = baseQuery.SelectMany(c => c.Cases).Count(x =>
                            x.FinalizedDate!.Value.Date >= llastWeekStart &&
                            x.FinalizedDate.Value.Date <= llastWeekEnd);

                    model.UploadedFilesCount = uploadedFilesLastSevenDays;
                    model.ReportedCasesCount = lastSevenDays;
                    model.FinalizedDocumnetsCount = finalizedLastSevenDays;

                        break;

                
                

            }



            // Returns the three counts for the chosen period. The values are already computed, so
            // the caller's await completes at once.
            return model;

           

        }
        /// <summary>
        /// Returns, for one period, a list of buckets, each with a date and how many of the owner's
        /// non-avoided cases carry each qualification value. The seven named counts compare exact
        /// values. Count is the size of the whole bucket, so a case with any other Qualification,
        /// or none, raises Count but no named field. Buckets exist only for days or months that
        /// have cases: an empty period gives an empty list, never zero-filled entries.
        /// </summary>
        private async Task<List<QualificationDto>> GetQualificationStats(string type, DateTime? from, DateTime? to, Guid parentId)
        {

            var Qualification = new List<QualificationDto>();

            // The same owner and IsAvoided filter as the summary counts, so both sections see the
            // same set of reports.
            var baseQuery = _context.Reports
                 .Where(r => r.PoliceTemplate.UserId == parentId && (r.IsAvoided == false || r.IsAvoided == null))
                 .Include(r => r.Cases);

            // Each branch lower-cases type again. An unlisted keyword reaches the final else,
            // which reports today.
            if (type.ToLower() == "daily")
            {
                // Year, month and day are each compared with the UTC clock, so only today's cases
                // match and at most one bucket results. The group key has no year, so the bucket's
                // date takes the year from the clock.
                var querys = baseQuery.SelectMany(r => r.Cases)
                     .Where(x => x.CreatedAt.Year == DateTime.UtcNow.Year
                                 && x.CreatedAt.Month == DateTime.UtcNow.Month
                                 && x.CreatedAt.Day == DateTime.UtcNow.Day)
                     .GroupBy(r => new { month = r.CreatedAt.Month, Day = r.CreatedAt.Day })
                     .Select(r => new QualificationDto
                     {
                         DateTime = new DateTime(DateTime.UtcNow.Year, r.Key.month, r.Key.Day),
                         P1 = r.Count(x => x.Qualification == "P1"),
                         P2 = r.Count(x => x.Qualification == "P2"),
                         Needs_QC = r.Count(x => x.Qualification == "Needs_QC"),
                         Redaction_Incomplete = r.Count(x => x.Qualification == "Redaction_Incomplete"),
                         Needs_SME = r.Count(x => x.Qualification == "Needs_SME"),
                         Missing_Document = r.Count(x => x.Qualification == "Missing_Document"),
                         No = r.Count(x => x.Qualification == "No"),
                         Count=r.Count()



                     }).ToListAsync();

                Qualification = await querys;
            }
            else if (type.ToLower() == "yesterday")
            {
                // Every date part comes from UtcNow.AddDays(-1). On the first day of a year, both
                // the match and the stamped year fall in the previous year.
                var querys = baseQuery.SelectMany(r => r.Cases).Where(x => x.CreatedAt.Year == DateTime.UtcNow.AddDays(-1).Year
                                                                           && x.CreatedAt.Month == DateTime.UtcNow.AddDays(-1).Month
                                                                            && x.CreatedAt.Day == DateTime.UtcNow.AddDays(-1).Day)
                      .GroupBy(r => new { month = r.CreatedAt.Month, Day = r.CreatedAt.Day })
                      .Select(r => new QualificationDto
                      {
                          DateTime = new DateTime(DateTime.UtcNow.AddDays(-1).Year, r.Key.month, r.Key.Day),
                          P1 = r.Count(x => x.Qualification == "P1"),
                         P2 = r.Count(x => x.Qualification == "P2"),
                         Needs_QC = r.Count(x => x.Qualification == "Needs_QC"),
                         Redaction_Incomplete = r.Count(x => x.Qualification == "Redaction_Incomplete"),
                         Needs_SME = r.Count(x => x.Qualification == "Needs_SME"),
                         Missing_Document = r.Count(x => x.Qualification == "Missing_Document"),
                         No = r.Count(x => x.Qualification == "No"),
                          Count=r.Count()


                      }).ToListAsync();

                Qualification = await querys;

            }
            else if (type.ToLower() == "weekly")
            {
                // Unlike the "weekly" counts in GetMonthlyReportDetail, this window is the seven
                // days ending today, not the calendar week. The end is today's midnight UTC and
                // the start six days earlier, both compared as dates. On a Wednesday it covers the
                // previous Thursday through today.
                DateTime currentWeekEnd = DateTime.UtcNow.Date.AddDays(1).AddTicks(-1).Date;

                DateTime currentWeekStart = currentWeekEnd.AddDays(-6).Date;

                var querys = baseQuery.SelectMany(r => r.Cases)
           .Where(x => x.CreatedAt.Date >= currentWeekStart && x.CreatedAt.Date <= currentWeekEnd)
           .GroupBy(r => new
           {
               Year = r.CreatedAt.Year,
               Month = r.CreatedAt.Month,
               Day = r.CreatedAt.Day
           })
           .Select(r => new QualificationDto
           {
               DateTime = new DateTime(r.Key.Year, r.Key.Month, r.Key.Day), // Properly format date
               P1 = r.Count(x => x.Qualification == "P1"),
               P2 = r.Count(x => x.Qualification == "P2"),
               Needs_QC = r.Count(x => x.Qualification == "Needs_QC"),
               Redaction_Incomplete = r.Count(x => x.Qualification == "Redaction_Incomplete"),
               Needs_SME = r.Count(x => x.Qualification == "Needs_SME"),
               Missing_Document = r.Count(x => x.Qualification == "Missing_Document"),
               No = r.Count(x => x.Qualification == "No"),
               Count=r.Count()
           })
           .OrderBy(r => r.DateTime)
           .ToListAsync();


                Qualification = await querys;

            }
            else if (type.ToLower() == "lastweek")
            {
                // today is midnight UTC of the current day, the same value the week arithmetic
                // below expects.
                DateTime today = DateTime.UtcNow.Date.AddDays(1).AddTicks(-1).Date;
                // The same week arithmetic as the "lastweek" counts above. On a Sunday, it covers
                // the Monday to Sunday before the current week.
                DateTime lastWeekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 7); // Last Monday
                DateTime lastWeekEnd = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 1); // Last Sunday

                var querys = baseQuery.SelectMany(r => r.Cases)
            .Where(x => x.CreatedAt.Date >= lastWeekStart && x.CreatedAt.Date <= lastWeekEnd)
            .GroupBy(r => new
            {
                Year = r.CreatedAt.Year,
                Month = r.CreatedAt.Month,
                Day = r.CreatedAt.Day
            })
            .Select(r => new QualificationDto
            {
                DateTime = new DateTime(r.Key.Year, r.Key.Month, r.Key.Day), // Properly format date
                P1 = r.Count(x => x.Qualification == "P1"),
                P2 = r.Count(x => x.Qualification == "P2"),
                Needs_QC = r.Count(x => x.Qualification == "Needs_QC"),
                Redaction_Incomplete = r.Count(x => x.Qualification == "Redaction_Incomplete"),
                Needs_SME = r.Count(x => x.Qualification == "Needs_SME"),
                Missing_Document = r.Count(x => x.Qualification == "Missing_Document"),
                No = r.Count(x => x.Qualification == "No"),
                Count=r.Count()
            })
            .OrderBy(r => r.DateTime)
            .ToListAsync();


                Qualification= await querys;

                    
                

            }
            else if (type.ToLower() == "monthly")
            {
                // Here "monthly" gives one bucket per month of the current UTC year that has
                // cases, each dated the first of its month, not one bucket per day of the current
                // month.
                var currentDate = DateTime.UtcNow;
                var currentYear = currentDate.Year;

                var qualifications = await baseQuery
                    .SelectMany(r => r.Cases)
                    .Where(x => x.CreatedAt.Year == currentYear)
                    .GroupBy(x => x.CreatedAt.Month)
                    .OrderBy(g => g.Key)
                    .Select(g => new QualificationDto
                    {
                        DateTime = new DateTime(currentYear, g.Key, 1),
                        P1 = g.Count(x => x.Qualification == "P1"),
                        P2 = g.Count(x => x.Qualification == "P2"),
                        Needs_QC = g.Count(x => x.Qualification == "Needs_QC"),
                        Redaction_Incomplete = g.Count(x => x.Qualification == "Redaction_Incomplete"),
                        Needs_SME = g.Count(x => x.Qualification == "Needs_SME"),
                        Missing_Document = g.Count(x => x.Qualification == "Missing_Document"),
                        No = g.Count(x => x.Qualification == "No"),
                        Count=g.Count()
                    })
                    .ToListAsync();

                Qualification = qualifications;
            }
            else if (type.ToLower() == "lastmonth")
            {
                // Daily buckets for the previous month. The end is its last day at midnight, and
                // the date comparison with <= keeps that whole day. Month 1 steps back into month
                // 12 of the previous year through AddMonths and AddDays.
                var currentDate = DateTime.UtcNow.Date;

                // Get first day of last month
                var lastMonthStart = new DateTime(currentDate.Year, currentDate.Month, 1).AddMonths(-1);
                var lastMonthEnd = new DateTime(currentDate.Year, currentDate.Month, 1).AddDays(-1);

                var qualifications = await baseQuery
                    .SelectMany(r => r.Cases)
                    .Where(x => x.CreatedAt.Date >= lastMonthStart && x.CreatedAt.Date <= lastMonthEnd)
                    .GroupBy(x => new { x.CreatedAt.Year, x.CreatedAt.Month, x.CreatedAt.Day })
                    .Select(g => new QualificationDto
                    {
                        DateTime = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day),
                        P1 = g.Count(x => x.Qualification == "P1"),
                        P2 = g.Count(x => x.Qualification == "P2"),
                        Needs_QC = g.Count(x => x.Qualification == "Needs_QC"),
                        Redaction_Incomplete = g.Count(x => x.Qualification == "Redaction_Incomplete"),
                        Needs_SME = g.Count(x => x.Qualification == "Needs_SME"),
                        Missing_Document = g.Count(x => x.Qualification == "Missing_Document"),
                        No = g.Count(x => x.Qualification == "No"),
                        Count=g.Count()
                    })
                    .OrderBy(x => x.DateTime).ToListAsync();
                Qualification = qualifications;


            }

            else if (type.ToLower() == "quarterly")
            {
                // The same quarter arithmetic as the counts: month 11 gives quarter 4 and start
                // month 10. This branch compares the full creation timestamp against the first and
                // last tick of the quarter, which covers the same days as a date comparison.
                // Buckets are per day.
                int currentQuarter = (DateTime.UtcNow.Month - 1) / 3 + 1;
                int startMonth = (currentQuarter - 1) * 3 + 1;

                // Adjust the current year based on the quarter
                int currentYear = DateTime.UtcNow.Year;

                // Calculate the start and end date for the current quarter
                DateTime currentQuarterStart = new DateTime(currentYear, startMonth, 1, 0, 0, 0, DateTimeKind.Utc);
                DateTime currentQuarterEnd = currentQuarterStart.AddMonths(3).AddTicks(-1); // 3 months later minus 1 tick

                // Query cases within the current quarter
                var qualifications = await baseQuery
                    .SelectMany(r => r.Cases)
                    .Where(x => x.CreatedAt >= currentQuarterStart && x.CreatedAt <= currentQuarterEnd)
                    .GroupBy(x => new { x.CreatedAt.Year, x.CreatedAt.Month, x.CreatedAt.Day })
                    .Select(g => new QualificationDto
                    {
                        DateTime = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day),
                        P1 = g.Count(x => x.Qualification == "P1"),
                        P2 = g.Count(x => x.Qualification == "P2"),
                        Needs_QC = g.Count(x => x.Qualification == "Needs_QC"),
                        Redaction_Incomplete = g.Count(x => x.Qualification == "Redaction_Incomplete"),
                        Needs_SME = g.Count(x => x.Qualification == "Needs_SME"),
                        Missing_Document = g.Count(x => x.Qualification == "Missing_Document"),
                        No = g.Count(x => x.Qualification == "No"),
                        Count=g.Count()
                    })
                    .OrderBy(r => r.DateTime)
                    .ToListAsync();

                Qualification = qualifications;

            }
            else if (type.ToLower() == "lastquarter")
            {
                // Calculate the start date for the last quarter
                int lastQuarterCurrent = (DateTime.UtcNow.Month - 1) / 3 + 1; // e.g., Q1 (January to March) -> 1, Q2 (April to June) -> 2, etc.
                int lastQuarterStartYear = DateTime.UtcNow.Year; // Track the correct year
                int lastQuarterStartMonth = (lastQuarterCurrent - 2) * 3 + 1; // 1 quarter before

                if (lastQuarterStartMonth <= 0) // Handle overflow to the previous year
                {
                    lastQuarterStartMonth += 12; // Adjust the month to wrap into the previous year
                    lastQuarterStartYear--; // Decrease the year by 1
                }

                // Calculate the start and end date for the last quarter
                DateTime previousQuarterStart = new DateTime(lastQuarterStartYear, lastQuarterStartMonth, 1, 0, 0, 0, DateTimeKind.Utc);
                DateTime previousQuarterEnd = previousQuarterStart.AddMonths(3).AddTicks(-1); // 3 months later minus 1 tick

                // Grouping by creation date gives one bucket per day, and that date becomes the
                // bucket's DateTime as it is.
                var qualifications = await baseQuery
    .SelectMany(r => r.Cases)
    .Where(x => x.CreatedAt >= previousQuarterStart && x.CreatedAt <= previousQuarterEnd)
    .GroupBy(x => x.CreatedAt.Date) // Group by date for easier summation
    .Select(g => new QualificationDto
    {
        DateTime = g.Key, // This is the date of the group
        P1 = g.Count(x => x.Qualification == "P1"),
        P2 = g.Count(x => x.Qualification == "P2"),
        Needs_QC = g.Count(x => x.Qualification == "Needs_QC"),
        Redaction_Incomplete = g.Count(x => x.Qualification == "Redaction_Incomplete"),
        Needs_SME = g.Count(x => x.Qualification == "Needs_SME"),
        Missing_Document = g.Count(x => x.Qualification == "Missing_Document"),
        No = g.Count(x => x.Qualification == "No"),
        Count=g.Count()
    })
    .OrderBy(r => r.DateTime)
    .ToListAsync();


                Qualification = qualifications;
            }
            else if (type.ToLower() == "yearly")
            {
                int currentYear = DateTime.UtcNow.Year;


                // The year filter applies to the report's creation time, not the case's. Every
                // case of a report created this year is counted, each in the month the case itself
                // was created.
                var qualifications = await baseQuery.Where(x => x.CreatedAt.Year == DateTime.UtcNow.Year)
                  .SelectMany(r => r.Cases)
                  .GroupBy(r => new
                  {
                      Year = r.CreatedAt.Year,
                      Month = r.CreatedAt.Month
                  })
                  .Select(r => new QualificationDto
                  {
                      DateTime = new DateTime(r.Key.Year, r.Key.Month, 1),
                      P1 = r.Count(x => x.Qualification == "P1"),
                      P2 = r.Count(x => x.Qualification == "P2"),
                      Needs_QC = r.Count(x => x.Qualification == "Needs_QC"),
                      Redaction_Incomplete = r.Count(x => x.Qualification == "Redaction_Incomplete"),
                      Needs_SME = r.Count(x => x.Qualification == "Needs_SME"),
                      Missing_Document = r.Count(x => x.Qualification == "Missing_Document"),
                      No = r.Count(x => x.Qualification == "No"),
                      Count=r.Count()

                  })
                  .OrderBy(r => r.DateTime).ToListAsync();


                Qualification = qualifications;
            }

            else if (type.ToLower() == "lastyear")
            {

                // As in "yearly", the year test is on the report. All cases of reports created in
                // the previous UTC year are bucketed by their own creation month.
                var qualifications = await baseQuery.Where(x => x.CreatedAt.Year == DateTime.UtcNow.Year - 1)
             .SelectMany(r => r.Cases)
             .GroupBy(r => new
             {
                 Year = r.CreatedAt.Year,
                 Month = r.CreatedAt.Month
             })
             .Select(r => new QualificationDto
             {
                 DateTime = new DateTime(r.Key.Year, r.Key.Month, 1),
                 P1 = r.Count(c => c.Qualification == "P1"),
                 P2 = r.Count(c => c.Qualification == "P2"),
                 Needs_QC = r.Count(c => c.Qualification == "Needs_QC"),
                 Redaction_Incomplete = r.Count(c => c.Qualification == "Redaction_Incomplete"),
                 Needs_SME = r.Count(c => c.Qualification == "Needs_SME"),
                 Missing_Document = r.Count(c => c.Qualification == "Missing_Document"),
                 No = r.Count(c => c.Qualification == "No"),
                 Count=r.Count()
             })
             .OrderBy(r => r.DateTime).ToListAsync();

                Qualification = qualifications;
            }
            else if (type.ToLower() == "custom")
            {

                // Day buckets for cases whose creation date lies between from and to. Both bounds
                // are handled as in the custom counts: to includes its whole day, and a null bound
                // matches nothing, so the list is empty.
                var qualifications = await baseQuery.SelectMany(r => r.Cases).Where(x => x.CreatedAt.Date >= from && x.CreatedAt.Date <= to)
                                              .GroupBy(r => new
                                              {
                                                  Year = r.CreatedAt.Year,
                                                  Month = r.CreatedAt.Month,
                                                  Day = r.CreatedAt.Day,
                                              })
                                              .Select(r => new QualificationDto
                                              {
                                                  DateTime = new DateTime(r.Key.Year, r.Key.Month, r.Key.Day),
                                                  P1 = r.Count(c => c.Qualification == "P1"),
                                                  P2 = r.Count(c => c.Qualification == "P2"),
                                                  Needs_QC = r.Count(c => c.Qualification == "Needs_QC"),
                                                  Redaction_Incomplete = r.Count(c => c.Qualification == "Redaction_Incomplete"),
                                                  Needs_SME = r.Count(c => c.Qualification == "Needs_SME"),
                                                  Missing_Document = r.Count(c => c.Qualification == "Missing_Document"),
                                                  No = r.Count(c => c.Qualification == "No"),
                                                  Count = r.Count()
                                              })
                                              .OrderBy(r => r.DateTime).ToListAsync();

                Qualification = qualifications;
            }
            else
            {
                // Any other keyword gives at most one bucket, for today's UTC date.
                var qualifications = await baseQuery.SelectMany(c => c.Cases)
                  .Where(x => x.CreatedAt.Date == DateTime.UtcNow.Date)
            .OrderBy(r => r.CreatedAt.Date)
            .GroupBy(r => new
            {
                r.CreatedAt.Date
            })
             .Select(r => new QualificationDto
             {
                 DateTime = r.Key.Date,
                 P1 = r.Count(c => c.Qualification == "P1"),
                 P2 = r.Count(c => c.Qualification == "P2"),
                 Needs_QC = r.Count(c => c.Qualification == "Needs_QC"),
                 Redaction_Incomplete = r.Count(c => c.Qualification == "Redaction_Incomplete"),
                 Needs_SME = r.Count(c => c.Qualification == "Needs_SME"),
                 Missing_Document = r.Count(c => c.Qualification == "Missing_Document"),
                 No = r.Count(c => c.Qualification == "No"),
                 Count=r.Count()
             })
            .OrderBy(r => r.DateTime).ToListAsync();
                Qualification = qualifications;


            }

            return Qualification;
        }
        /// <summary>
        /// Returns up to three of the owner's reports, newest creation first, with template name,
        /// formatted upload date and page and case totals. It takes no period, so it shows the same
        /// reports for every type keyword. Fewer than three are returned when the owner has fewer
        /// reports.
        /// </summary>
        private async Task<List<ViewRecentFileDto>> GetRecentFiles(Guid parentId)
        {



            // Ordering comes before Take, so the three rows are the newest. The upload date is
            // formatted as full month name, two-digit day and four-digit year.
            return await _context.Reports
                                 .Include(r => r.PoliceTemplate)
                                 .Where(r => r.PoliceTemplate.UserId == parentId)
                                 .OrderByDescending(r => r.CreatedAt)
                                 .Select(r => new ViewRecentFileDto
                                 {
                                     ReportId = r.Id,
                                     FileName = r.Name,
                                     PoliceTmplate = r.PoliceTemplate.Name,
                                     UploadDate = r.CreatedAt.ToString("MMMM dd, yyyy"),
                                     Pages = r.TotalPages,
                                     Cases = r.TotalCases,
                                 })
                                 .Take(3) // Retrieve the last 3 recent records
                                 .ToListAsync();


        }

        /// <summary>
        /// Builds per-day or per-month totals for the dashboard chart. Reports are found through
        /// cases whose user has the owner as ParentId or that the owner created, and then narrowed
        /// by the report's creation date. All cases of the remaining reports, by any user, are then
        /// grouped by their own creation day or month. GeneratedFiles is a bucket's case count,
        /// FinalizeCases those with a finalized date and a matching FinalizeState, JunkCases the
        /// flagged notes across its documents, and ReIndex the cases with a matching
        /// ReportGenerator.
        /// </summary>
        private async Task<List<MonthlyReportDto>> GetMonthlyStats(string type, DateTime? from, DateTime? to, Guid parentId)
        {

            var MonthlyReports = new List<MonthlyReportDto>();

            // A report reached through several matching cases is taken once, so its cases are
            // counted once.
            var baseQuery = _context.Cases
                .Where(r => r.User!.ParentId == parentId || r.CreatedBy == parentId) // Filter cases based on ParentId or CreatedBy
                .Select(c => c.Report).Distinct();

            // Each branch takes the date window from the report and groups by the case. The
            // "custom" branch is the one exception: it filters on the cases themselves.
            if (type.ToLower() == "daily")
            {
                // Only reports created today UTC are kept, and their cases are grouped by creation
                // date. FinalizeCases here also needs the finalization to be today. JunkCases
                // counts notes, not cases: a case whose documents hold two flagged notes adds two.
                var query = await baseQuery.Where(r => r.CreatedAt.Date == DateTime.UtcNow.Date)
                    .SelectMany(r => r.Cases).GroupBy(c => new { c.CreatedAt.Date }).Select(cases => new MonthlyReportDto
                    {
                        DateTime = cases.Key.Date,
                        GeneratedFiles = cases.Count(),
                        FinalizeCases = cases.Count(x => x.FinalizedDate.HasValue && x.FinalizeState == "finalize" && x.FinalizedDate.Value.Date == DateTime.UtcNow.Date),
                        JunkCases = cases.SelectMany(x => x.Documents.SelectMany(d => d.Notes.Where(n => n.DocNoteType == "flag" || n.DocNoteType == "Flag"))).Count(),
                        ReIndex = cases.Count(x=>x.ReportGenerator=="reIndex")
                    }).ToListAsync();

                MonthlyReports.AddRange(query);

            }
            else if (type.ToLower() == "yesterday")
            {
                // The same shape as "daily", using the previous UTC day both for the report's
                // creation date and for the finalization date.
                var query = await baseQuery.Where(r => r.CreatedAt.Date == DateTime.UtcNow.AddDays(-1).Date).SelectMany(r => r.Cases).GroupBy(c => new { c.CreatedAt.Date }).Select(cases => new MonthlyReportDto
                {
                    DateTime = cases.Key.Date,
                    GeneratedFiles = cases.Count(),
                    FinalizeCases = cases.Count(x => x.FinalizedDate.HasValue && x.FinalizeState == "finalize" && x.FinalizedDate.Value.Date == DateTime.UtcNow.AddDays(-1).Date),
                    JunkCases = cases.SelectMany(x => x.Documents.SelectMany(d => d.Notes.Where(n => n.DocNoteType == "flag" || n.DocNoteType == "Flag"))).Count(),
                    ReIndex = cases.Count(x => x.ReportGenerator == "reIndex")
                }).ToListAsync();

                MonthlyReports.AddRange(query);
            }
            else if (type.ToLower() == "weekly")
            {
                // The seven days ending today, as in the qualification chart: reports created from
                // six days ago through today, with their cases bucketed by each case's creation
                // day.
                DateTime currentWeekEnd = DateTime.UtcNow.Date.AddDays(1).AddTicks(-1).Date;

                DateTime currentWeekStart = currentWeekEnd.AddDays(-6).Date;

                var query = await baseQuery.Where(x => x.CreatedAt.Date >= currentWeekStart && x.CreatedAt.Date <= currentWeekEnd)
                              .SelectMany(r => r.Cases)
                              .GroupBy(r => r.CreatedAt.Date)
                              .Select(r => new MonthlyReportDto
                              {
                                  DateTime = r.Key.Date,
                                  GeneratedFiles = r.Count(),
                                  FinalizeCases = r.Count(x => r.Any(c => x.FinalizedDate.HasValue && x.FinalizeState == "finalize")),
                                  JunkCases = r.SelectMany(x => x.Documents.SelectMany(d => d.Notes.Where(n => n.DocNoteType == "flag" || n.DocNoteType == "Flag"))).Count(),
                                  ReIndex=r.Count(x=>x.ReportGenerator=="reIndex")

                              })
                              .OrderBy(r => r.DateTime)
                              .ToListAsync();


                MonthlyReports.AddRange(query);

            }
            else if (type.ToLower() == "lastweek")
            {
                // The same week arithmetic as the "lastweek" counts, so on a Sunday the window is
                // the Monday to Sunday before the current week. Cases of those reports are
                // bucketed by day.
                DateTime today = DateTime.UtcNow.Date.AddDays(1).AddTicks(-1).Date;  // Current date start
                DateTime lastWeekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 7);  // Last Monday
                DateTime lastWeekEnd = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 1);  // Last Sunday


                // Query reports for last week and group by date

                var query = await baseQuery
                    .Where(r => r.CreatedAt.Date >= lastWeekStart && r.CreatedAt.Date <= lastWeekEnd)
                    .SelectMany(r => r.Cases)
                    .GroupBy(r => r.CreatedAt.Date)
                    .Select(reportGroup => new MonthlyReportDto
                    {
                        DateTime = reportGroup.Key.Date,
                        GeneratedFiles = reportGroup.Count(),
                        FinalizeCases = reportGroup.Count(c => c.FinalizedDate.HasValue && c.FinalizeState == "finalize"),
                        JunkCases = reportGroup.SelectMany(c => c.Documents.SelectMany(d => d.Notes.Where(n => n.DocNoteType == "flag" || n.DocNoteType == "Flag"))).Count(),
                        ReIndex = reportGroup.Count(x => x.ReportGenerator == "reIndex")

                    })
                    .OrderBy(r => r.DateTime) // Sort by date
                    .ToListAsync();



                MonthlyReports.AddRange(query);

            }

            else if (type.ToLower() == "monthly")
            {
                // One bucket per month of the current UTC year, each dated the first of its month,
                // built from reports created this year.
                var currentDate = DateTime.UtcNow;
                var currentYear = currentDate.Year;

                var query = await baseQuery
                 .Where(x => x.CreatedAt.Year == currentYear)
                             .SelectMany(r => r.Cases)
                 .GroupBy(x =>x.CreatedAt.Month )
                 .OrderBy(month => month.Key)
                 .Select(month => new MonthlyReportDto
                 {
                     DateTime = new DateTime(currentYear, month.Key, 1),
                     GeneratedFiles = month.Count(),
                     FinalizeCases = month.Count(c => c.FinalizedDate.HasValue && c.FinalizeState == "finalize"),
                     JunkCases = month.SelectMany(c => c.Documents.SelectMany(d => d.Notes.Where(n => n.DocNoteType == "flag" || n.DocNoteType == "Flag"))).Count(),
                     ReIndex = month.Count(x=>x.ReportGenerator=="reIndex")

                 })
                 .ToListAsync();

                MonthlyReports.AddRange(query);


            }
            else if (type.ToLower() == "lastmonth")
            {
                // lastMonthEnd is the last tick before the current month. The raw timestamp is
                // compared with it, so every report created during the previous month is kept, up
                // to its final tick.
                var currentDate = DateTime.UtcNow.Date;  // Get today's date

                // Get first day of last month
                var lastMonthStart = new DateTime(currentDate.Year, currentDate.Month, 1).AddMonths(-1);

                // Get the last tick of last month
                var lastMonthEnd = new DateTime(currentDate.Year, currentDate.Month, 1).AddTicks(-1);

                var query = await baseQuery
                    .Where(x => x.CreatedAt >= lastMonthStart && x.CreatedAt <= lastMonthEnd)
                    .SelectMany( r => r.Cases)
                    .GroupBy(x => x.CreatedAt.Date)
                    .Select(r => new MonthlyReportDto
                    {
                       
                       
                        DateTime = r.Key,
                        GeneratedFiles = r.Count(),
                        FinalizeCases = r.Count(c => c.FinalizedDate.HasValue && c.FinalizeState == "Finalize"),
                        JunkCases = r.SelectMany(c => c.Documents.SelectMany(d => d.Notes.Where(n => n.DocNoteType == "Flag" || n.DocNoteType == "flag"))).Count(),
                        ReIndex = r.Count(x=>x.ReportGenerator=="reIndex")
                    })
                    .OrderBy(r => r.DateTime)
                    .ToListAsync();

                MonthlyReports.AddRange(query);
            }

            else if (type.ToLower() == "quarterly")
            {
                // Days of the current quarter. Reports are compared by full timestamp against the
                // first and last tick of the quarter, and their cases are bucketed by creation
                // day.
                int currentQuarter = (DateTime.UtcNow.Month - 1) / 3 + 1;
                int startMonth = (currentQuarter - 1) * 3 + 1;


                // Adjust the current year based on the quarter
                int currentYear = DateTime.UtcNow.Year;

                // Calculate the start and end date for the current quarter
                DateTime currentQuarterStart = new DateTime(currentYear, startMonth, 1, 0, 0, 0, DateTimeKind.Utc);
                DateTime currentQuarterEnd = currentQuarterStart.AddMonths(3).AddTicks(-1); // 3 months later minus 1 tick

                var query = await baseQuery
                    .Where(x => x.CreatedAt >= currentQuarterStart && x.CreatedAt <= currentQuarterEnd)
                    .SelectMany(r => r.Cases)
                    .GroupBy(x => x.CreatedAt.Date)
                    .Select(r => new MonthlyReportDto
                    {
                        DateTime = r.Key,
                        GeneratedFiles = r.Count(),
                        FinalizeCases = r.Count(c => c.FinalizedDate.HasValue && c.FinalizeState == "Finalize"),
                        JunkCases = r.SelectMany(c => c.Documents.SelectMany(d => d.Notes.Where(n => n.DocNoteType == "Flag" || n.DocNoteType == "flag"))).Count(),
                        ReIndex = r.Count(x => x.ReportGenerator == "reIndex")
                
                    })
                    .OrderBy(r => r.DateTime)
                    .ToListAsync();

                MonthlyReports.AddRange(query);

            }
            else if (type.ToLower() == "lastquarter")
            {


                // Calculate the start date for the last quarter
                int lastQuarterCurrent = (DateTime.UtcNow.Month - 1) / 3 + 1; // e.g., Q1 (January to March) -> 1, Q2 (April to June) -> 2, etc.
                int lastQuarterStartYear = DateTime.UtcNow.Year; // Track the correct year
                int lastQuarterStartMonth = (lastQuarterCurrent - 2) * 3 + 1; // 1 quarter before

                if (lastQuarterStartMonth <= 0) // Handle overflow to the previous year
                {
                    lastQuarterStartMonth += 12; // Adjust the month to wrap into the previous year
                    lastQuarterStartYear--; // Decrease the year by 1
                }

                // Calculate the start and end date for the last quarter
                DateTime previousQuarterStart = new DateTime(lastQuarterStartYear, lastQuarterStartMonth, 1, 0, 0, 0, DateTimeKind.Utc);
                DateTime previousQuarterEnd = previousQuarterStart.AddMonths(3).AddTicks(-1); // 3 months later minus 1 tick



                // Reports created in the previous quarter, found with the year-wrapping arithmetic
                // above. Their cases are bucketed by the day each case was created.
                var query = await baseQuery
               .Where(x => x.CreatedAt >= previousQuarterStart && x.CreatedAt <= previousQuarterEnd) // Filter for last quarter
                .SelectMany(r => r.Cases)
               .GroupBy(x => x.CreatedAt.Date) // Group by date for easier summation
               .Select(r => new MonthlyReportDto
               {
                   DateTime = r.Key,
                   GeneratedFiles = r.Count(),
                   FinalizeCases = r.Count(c => c.FinalizedDate.HasValue && c.FinalizeState == "Finalize"),
                   JunkCases = r.SelectMany(c => c.Documents.SelectMany(d => d.Notes.Where(n => n.DocNoteType == "Flag" || n.DocNoteType == "flag"))).Count(),
                   ReIndex = r.Count(x => x.ReportGenerator == "reIndex")
               })
               .OrderBy(r => r.DateTime)
               .ToListAsync();



                MonthlyReports.AddRange(query);


            }
            else if (type.ToLower() == "yearly")
            {
                // Months of the current UTC year. Each bucket is dated the first of its month and
                // holds the cases created that month on reports created this year.
                int currentYear = DateTime.UtcNow.Year;

                var query = await baseQuery.Where(x => x.CreatedAt.Year == currentYear)
             .SelectMany(r => r.Cases)
             .GroupBy(r => new
             {
                 Year = r.CreatedAt.Year,
                 Month = r.CreatedAt.Month
             })
             .Select(r => new MonthlyReportDto
             {
                 DateTime = new DateTime(r.Key.Year, r.Key.Month, 1),
                 GeneratedFiles = r.Count(),
                 FinalizeCases = r.Count(x => x.FinalizedDate.HasValue && x.FinalizeState == "finalize"),
                 JunkCases = r.SelectMany(x=>x.Documents.SelectMany(d=>d.Notes.Where(n=>n.DocNoteType=="flag"||n.DocNoteType=="Flag"))).Count(),
                 ReIndex = r.Count(x => x.ReportGenerator == "Reindex")
             })
             .OrderBy(r => r.DateTime).ToListAsync();


                MonthlyReports.AddRange(query);

            }
            else if (type.ToLower() == "lastyear")
            {
                // The same month buckets for reports created in the previous UTC year.
                var query = await baseQuery.Where(x => x.CreatedAt.Year == DateTime.UtcNow.Year - 1)
             .SelectMany(r => r.Cases)
             .GroupBy(r => new
             {
                 Year = r.CreatedAt.Year,
                 Month = r.CreatedAt.Month,

             })
             .Select(r => new MonthlyReportDto
             {
                 DateTime = new DateTime(r.Key.Year, r.Key.Month, 1),
                 GeneratedFiles = r.Count(),
                 FinalizeCases = r.Count(x => x.FinalizedDate.HasValue && x.FinalizeState == "finalize"),
                 JunkCases = r.SelectMany(x=>x.Documents.SelectMany(d=>d.Notes.Where(n=>n.DocNoteType == "Flag" || n.DocNoteType == "flag"))).Count(),
                 ReIndex = r.Count(x => x.ReportGenerator == "Reindex")
             })
             .OrderBy(r => r.DateTime).ToListAsync();

                MonthlyReports.AddRange(query);

            }
            else if (type.ToLower() == "custom")
            {
                // Here the date test applies to cases, not reports. Every report in baseQuery is
                // taken, and only those of its cases created between from and to are bucketed by
                // day. A null from or to matches nothing and gives an empty list.
                var query = await baseQuery
         .SelectMany(a => a.Cases)
         .Where(x => x.CreatedAt.Date >= from && x.CreatedAt.Date <= to)
         .GroupBy(r => new
         {
             Date = r.CreatedAt.Date, // Extract the day  

         })
         .Select(r => new MonthlyReportDto
         {
             DateTime = r.Key.Date,
             GeneratedFiles = r.Count(),
             FinalizeCases = r.Count(x => x.FinalizedDate.HasValue && x.FinalizeState == "finalize"),
             JunkCases = r.SelectMany(x=>x.Documents.SelectMany(d=>d.Notes.Where(n=>n.DocNoteType =="Flag" || n.DocNoteType=="flag"))).Count(),
             ReIndex = r.Count(x => x.ReportGenerator == "Reindex")
         })
         .OrderBy(r => r.DateTime).ToListAsync();

                MonthlyReports.AddRange(query);



            }
            else
            {
                // Eight calendar days. sevenDaysAgo is midnight UTC seven days back and todayEnd
                // the last tick of today, so on a Wednesday the window starts on the Wednesday
                // before and runs through today.
                var sevenDaysAgo = DateTime.UtcNow.Date.AddDays(-7);

                var todayEnd = DateTime.UtcNow.Date.AddDays(1).AddTicks(-1);
                var query = await baseQuery.Where(x => x.CreatedAt.Date >= sevenDaysAgo && x.CreatedAt.Date <= todayEnd)
              .SelectMany(r => r.Cases)
              .GroupBy(r => r.CreatedAt.Date) // Extract the day  
              .Select(r => new MonthlyReportDto
              {
                  DateTime = r.Key.Date,
                  GeneratedFiles = r.Count(),
                  FinalizeCases = r.Count(x => x.FinalizedDate.HasValue && x.FinalizeState == "finalize"),
                  JunkCases = r.SelectMany(x => x.Documents.SelectMany(d => d.Notes.Where(n => n.DocNoteType == "Flag" || n.DocNoteType == "flag"))).Count(),
                  ReIndex = r.Count(x => x.ReportGenerator == "Reindex")
              })
              .OrderBy(r => r.DateTime).ToListAsync();


                MonthlyReports.AddRange(query);

            }


            // The list order comes from each branch's query. GetDashboardStats sorts it by date
            // afterwards in any case.
            return MonthlyReports;
        }
    }
}

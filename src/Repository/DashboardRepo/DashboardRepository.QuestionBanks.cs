/*
 * Builds two dashboard reports from the shared _context by querying question banks, their options,
 * users' chosen options and the attempts those choices belong to. The breakdown counts the answers
 * given under one parent id within an optional date range, grouped by option text, along with each
 * group's share of all answers. The monthly report groups attempts by calendar month and runs one
 * count per month for each column. Both queries run in the database and are materialised with
 * ToListAsync.
 */
using DataLayer.Dtos.Dashboard;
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
        /// Both date bounds are inclusive, and a null bound leaves that side open. The total is
        /// awaited first so the grouped query can use it as a fixed value. For example, 200 total
        /// answers and 50 for one option give 25 percent. With no answers the total is 0, and every
        /// share is 0 rather than a division by zero.
        /// </summary>
        public async Task<List<QualificationDto>> GetQualificationBreakDown(
    Guid parentId,
    DateTime? from,
    DateTime? to,
    string type)
        {
            // The answers the breakdown below counts (same organisation and dates), so the shares
            // add up to 100.
            var totalAnswers = await _context.UserOptions.CountAsync(uo => uo.Option!.QuestionBank!.ParentId == parentId &&
                (!@from.HasValue || uo.Attempt!.AttemptDate >= @from.Value) && (!to.HasValue || uo.Attempt!.AttemptDate <= to.Value));
            // Nothing runs here; the query is only composed and runs when ToListAsync is awaited
            // at the end.
            var q =
                from qb in _context.QuestionBanks
                join qo in _context.QuestionOptions
                    on qb.QId equals qo.QuestionBankId
                join uo in _context.UserOptions
                    on qo.OptionId equals uo.OptionId
                join a in _context.Attempts
                    on uo.AttemptId equals a.AttemptId
                where
                    qb.ParentId == parentId &&
                    (!@from.HasValue || a.AttemptDate >= @from.Value) &&
                    (!to.HasValue || a.AttemptDate <= to.Value)
                group uo by qo.OptionText into g
                select new QualificationDto
                {
                    // Grouping is by text rather than by option id, so identical option texts from
                    // different question banks under the same parent merge into one row.
                    Label = g.Key,
                    Count = g.Count(),
                    Percent = totalAnswers == 0
                        ? 0
                        : (double)g.Count() / totalAnswers * 100
                };

            // Sorting happens in the database, with the most chosen option first.
            return await q.OrderByDescending(x => x.Count).ToListAsync();
        }
        /// <summary>
        /// A month appears only if at least one attempt falls in it, so registrations in a month
        /// with no attempts are not reported.
        /// </summary>
        public async Task<List<MonthlyReportDto>> GetMonthlyReport()
        {
            // Each column is a subquery that runs for each month group. Female counts
            // chosen-option rows whose text is exactly "Female", not distinct users. The test type
            // id and flag filters can overlap, so one answer may count in both VBT4 and G100, or
            // in both CBT and G150.
            var data = await _context.Attempts
                .GroupBy(a => new { a.AttemptDate.Year, a.AttemptDate.Month })
                .Select(g => new
                {
                    g.Key.Year,
                    g.Key.Month,
                    Registered = _context.UserDetails
                        .Count(u =>
                            u.CreatedAt.Year == g.Key.Year &&
                            u.CreatedAt.Month == g.Key.Month),
                    Female = _context.UserOptions
                        .Count(uo =>
                            uo.Attempt.AttemptDate.Year == g.Key.Year &&
                            uo.Attempt.AttemptDate.Month == g.Key.Month &&
                            _context.QuestionOptions
                                .Any(qo => qo.OptionId == uo.OptionId &&
                                           qo.OptionText == "Female")),
                    VBT4 = _context.UserOptions
                        .Count(uo =>
                            uo.Option.QuestionBank.TestTypeId == 1 &&
                            uo.Option.QuestionBank.IsTestActive &&
                            uo.Attempt.AttemptDate.Year == g.Key.Year &&
                            uo.Attempt.AttemptDate.Month == g.Key.Month),
                    VBT10 = _context.UserOptions
                        .Count(uo =>
                            uo.Option.QuestionBank.TestTypeId == 2 &&
                            uo.Option.QuestionBank.IsTestActive &&
                            uo.Attempt.AttemptDate.Year == g.Key.Year &&
                            uo.Attempt.AttemptDate.Month == g.Key.Month),
                    CBT = _context.UserOptions
                        .Count(uo =>
                            uo.Option.QuestionBank.TestTypeId == 3 &&
                            uo.Option.QuestionBank.IsTestActive &&
                            uo.Attempt.AttemptDate.Year == g.Key.Year &&
                            uo.Attempt.AttemptDate.Month == g.Key.Month),
                    G100 = _context.UserOptions
                       .Count(uo =>
                           uo.Option.QuestionBank.TestTypeId == 1 &&
                           uo.Option.QuestionBank.IsAdvanceTest &&
                           uo.Attempt.AttemptDate.Year == g.Key.Year &&
                           uo.Attempt.AttemptDate.Month == g.Key.Month),
                    G150 = _context.UserOptions
                        .Count(uo =>
                            uo.Option.QuestionBank.TestTypeId == 3 &&
                            uo.Option.QuestionBank.IsAdvanceTest &&
                            uo.Attempt.AttemptDate.Year == g.Key.Year &&
                            uo.Attempt.AttemptDate.Month == g.Key.Month),
                })
                .OrderBy(x => x.Year)
                .ThenBy(x => x.Month)
                .ToListAsync();

            // The label is formatted in memory after the query returns, as a two-digit month, a
            // hyphen and the year; month 3 gives "03" followed by the year.
            return data
                .Select(x => new MonthlyReportDto
                {
                    MonthName = $"{x.Month:00}-{x.Year}",
                    Registered = x.Registered,
                    Female = x.Female,
                    VBT4 = x.VBT4,
                    VBT10 = x.VBT10,
                    CBT = x.CBT,
                    G100 = x.G100,
                    G150 = x.G150
                })
                .ToList();
        }
    }
}

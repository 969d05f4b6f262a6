/*
 * Checks the dashboard repository's period figures against data built to known states.
 * OrganisationWithCases drives the report, template and file repositories to make two reports with
 * four cases, avoids one report, and moves the cases through finalize, qualification, verify and
 * convert. It then writes the columns those calls leave unset straight into the database. Period
 * types are strings such as "daily", "lastweek" or "custom", with optional from and to dates.
 * Later tests backdate rows with ExecuteUpdateAsync so they sit just inside or outside period
 * edges, and compute the expected counts locally over half-open windows. The last test adds
 * supporting documents per project contact and checks the percentage share of each document type
 * for each period.
 */
using DataLayer.Dtos.CoverTemplateDto;
using DataLayer.Dtos.Dashboard;
using DataLayer.Dtos.FileDto;
using DataLayer.Dtos.FileDto.FinalizeCaseDtos;
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Dtos.ReportDto;
using DataLayer.Dtos.ReportDto.UploadReportDtos;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.StaffDto;
using DataLayer.Repository.CoverTemplateRepo;
using DataLayer.Repository.DashboardRepo;
using DataLayer.Repository.FileRepo;
using DataLayer.Repository.PoliceTemplateRepo;
using DataLayer.Repository.ReportRepo;
using DataLayer.Repository.RoleRepo;
using DataLayer.Repository.StaffRepo;
using DataLayer.Utils.CustomIFormFile;
using GarsaLia.Configurations;
using GarsaLia.Models;
using GarsaLia.Models.PrmsUtilityDbModels;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Tests
{
    public class DashboardRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public DashboardRepositoryTests(TestHost host) => _host = host;

        private IDashboardRepository Dashboard => _host.Get<IDashboardRepository>();

        /// <summary>
        /// An organisation whose template "Town" has report R1 (cases c0..c2, made today) and
        /// report R2 (case c3), R2 avoided. c0 is finalized and put on stand-by, c1 qualified,
        /// verified and converted, c2 unqualified. The columns no job fills are set through the
        /// context: c0's FinalizeState, a flag note on c0, the qualification
        /// labels P1 (c0) and No (c1), and c1's ReportGenerator.
        /// </summary>
        internal static async Task<(User Org, Guid[] Cases)> OrganisationWithCases(TestHost host, string email)
        {
            var org = await host.Organisation(email);
            var template = (PoliceTemplate)(await host.Get<IPoliceTemplateRepository>().UploadPoliceTemplate(new CreatePoliceTemplateDto { Name = "Town", FilePath = "templates/town.pdf" }, org.Id, "town.pdf")).Data!;
            // R1 gets three cases and R2 gets one. TotalPages is one more than the case count, so
            // the recent files list shows 4 and 2 pages.
            foreach (var (name, cases) in new[] { ("R1", 3), ("R2", 1) })
            {
                // The form file is 2048 zero bytes, and extracteddata carries one value per case.
                var upload = new UploadReportDto
                {
                    Report = new CustomFormFile(new MemoryStream(new byte[2048]), name + ".pdf", "application/pdf"), ReportName = name, FilePath = "reports/" + name,
                    ReportDate = DateTime.UtcNow, TotalPages = cases + 1, TotalCases = cases, PoliceTemplateId = template.Id,
                    uploadCaseDtos = Enumerable.Range(0, cases).Select(i => new UploadCaseDto { ClientName = "Client" + i, CaseName = name + i, CaseNo = name + i, FilePath = "cases/" + name + i, extracteddata = new { name = "Client" + i } }).ToList(),
                };
                Assert.Equal(200, (await host.Get<IReportRepository>().UploadReport(upload, org.Id)).StatusCode);
            }
            var db = host.Db();
            // Matching on the template id as well as the name keeps same-named reports from other
            // tests out.
            var r2 = await db.Reports.SingleAsync(r => r.Name == "R2" && r.PoliceTemplateId == template.Id);
            // Avoiding R2 keeps it out of the uploaded file count, which is checked as 1 later.
            Assert.Equal(200, (await host.Get<IReportRepository>().Avoid(new AvoidReportDto { ReportId = r2.Id, IsAvoided = true, Message = "duplicate" }, org.Id)).StatusCode);
            // Ordering by CaseName ("R10", "R11", "R12", "R20") puts R1's three cases at indexes 0
            // to 2 and R2's case at 3.
            var ids = await db.Cases.Where(c => c.Report!.PoliceTemplateId == template.Id).OrderBy(c => c.CaseName).Select(c => c.Id).ToArrayAsync();

            var files = host.Get<IFileRepo>();
            var cover = (CoverTemplate)(await host.Get<ICoverTemplateRepository>().UploadCoverTemplate(new CreateCoverTemplateDto { FilePath = "covers/c.pdf" }, org.Id, "c.pdf")).Data!;
            // FinalizeCase takes type and id pairs, here the case c0 together with the cover
            // template.
            Assert.Equal(200, (await files.FinalizeCase(new List<FinalizeCaseDto2> { new() { type = "case", Id = ids[0] }, new() { type = "covertemplate", Id = cover.Id } })).StatusCode);
            foreach (var (i, status) in new[] { (0, QualificationStatuses.StandBy), (1, QualificationStatuses.Qualified), (2, QualificationStatuses.UnQualified) })
                Assert.Equal(200, (await files.UpdateQualification(ids[i], new UpdateQualificationDto { status = status, Message = "checked" }, org.Id)).StatusCode);
            // c1 is verified and then converted, which gives the single converted count checked in
            // the monthly report test.
            Assert.Equal(200, (await files.VerifyCase(ids[1], org.Id)).StatusCode);
            Assert.Equal(200, (await files.ConvertCase(ids[1])).StatusCode);

            // ExecuteUpdateAsync writes these columns in one statement, outside change tracking.
            await db.Cases.Where(c => c.Id == ids[0]).ExecuteUpdateAsync(s => s.SetProperty(c => c.FinalizeState, "finalize").SetProperty(c => c.Qualification, "P1"));
            await db.Cases.Where(c => c.Id == ids[1]).ExecuteUpdateAsync(s => s.SetProperty(c => c.ReportGenerator, "reIndex").SetProperty(c => c.Qualification, "No"));
            // The note is added through its document, so the one SaveChangesAsync inserts both.
            db.Add(new Document { CaseId = ids[0], Notes = { new DocumentNote { DocNoteType = "flag" } } });
            await db.SaveChangesAsync();
            return (org, ids);
        }

        [Fact]
        public async Task DashboardStats_counts_the_organisations_reports_and_cases_per_period_and_staff_see_the_same()
        {
            var (org, _) = await OrganisationWithCases(_host, "dash-stats@org.test");
            // The role, and the staff member given it, belong to the organisation; the staff
            // member's stats must equal the organisation's, as the equivalence check below shows.
            Assert.Equal(200, (await _host.Get<IRoleRepository>().CreateRole(new CreateRoleDto { RoleName = "Clerk" }, org.Id)).StatusCode);
            var role = await _host.Db().Roles.SingleAsync(r => r.UserId == org.Id);
            Assert.Equal(200, (await _host.Get<IStaffRepository>().AddStaff(new AddStaffDto { FirstName = "Sam", LastName = "Staff", Email = "dash-staff@org.test", RoleId = role.Id }, org.Id)).StatusCode);
            var staff = await _host.Db().Users.SingleAsync(u => u.Email == "dash-staff@org.test");

            // DashboardStats wraps GetDashboardStats in a response whose data is an array with one
            // entry.
            var resp = await Dashboard.DashboardStats("daily", null, null, staff.Id);
            Assert.Equal((200, "Data found"), (resp.StatusCode, resp.Title));
            var daily = Assert.Single((GlobalDashboardDto[])resp.Data!);
            // The counts are one uploaded file because the avoided R2 is not counted, R1's three
            // cases, and one finalized case.
            Assert.Equal((1, 3, 1), (daily.MonthlyReportDetail!.UploadedFilesCount, daily.MonthlyReportDetail.ReportedCasesCount, daily.MonthlyReportDetail.FinalizedDocumnetsCount));
            // The chart reaches reports through the cases the organisation made, avoided ones too.
            var row = Assert.Single(daily.MonthlyReport!);
            // The single row is dated at today's UTC midnight, and its 4 generated files are all
            // four cases, R2's included.
            Assert.Equal((DateTime.UtcNow.Date, 4, 1, 1, 1), (row.DateTime, row.GeneratedFiles, row.FinalizeCases, row.JunkCases, row.ReIndex));
            // Recent files come newest first, R2 before R1, showing each report's TotalPages and
            // TotalCases; the avoided report is still listed.
            Assert.Equal(new[] { ("R2", "Town", 2, 1), ("R1", "Town", 4, 3) }, daily.RecentFiles!.Select(f => (f.FileName, f.PoliceTmplate, f.Pages, f.Cases)));
            Assert.Equal(DateTime.UtcNow.ToString("MMMM dd, yyyy"), daily.RecentFiles![0].UploadDate);
            // Count 3 matches the three cases given a qualification status, and P1 and No each
            // come from one label set directly.
            var q = Assert.Single(daily.Qualification!);
            Assert.Equal((3, 1, 1, 0), (q.Count, q.P1, q.No, q.P2));
            // The organisation has no supporting documents, so the accepted shares are empty.
            Assert.Empty(daily.AcceptedDocuments!);
            Assert.Equivalent(daily, await Dashboard.GetDashboardStats("daily", null, null, org.Id));

            // Monthly rows are dated at the first of the current month.
            var monthly = await Dashboard.GetDashboardStats("monthly", null, null, org.Id);
            var first = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
            Assert.Equal((first, 4, 1), (monthly.MonthlyReport!.Single().DateTime, monthly.MonthlyReport!.Single().GeneratedFiles, monthly.MonthlyReport!.Single().FinalizeCases));
            Assert.Equal((first, 3), (monthly.Qualification!.Single().DateTime, monthly.Qualification!.Single().Count));

            // Each period is paired with whether it covers today. Periods that do show the same
            // totals, and those ending before today show zeros. "custom" uses the
            // yesterday-to-tomorrow range, and an unrecognised type still counts today.
            var periods = new[] { ("weekly", true), ("quarterly", true), ("yearly", true), ("custom", true), ("anything", true), ("yesterday", false), ("lastmonth", false), ("lastquarter", false), ("lastyear", false) };
            foreach (var (type, now) in periods)
            {
                var d = await Dashboard.GetDashboardStats(type, DateTime.UtcNow.Date.AddDays(-1), DateTime.UtcNow.Date.AddDays(1), staff.Id);
                // The tuple holds uploaded files, reported cases, finalized cases, chart generated
                // files summed (4, R2's case included), and qualification counts summed.
                var expected = now ? (1, 3, 1, 4, 3) : (0, 0, 0, 0, 0);
                Assert.Equal((type, expected), (type, (d.MonthlyReportDetail!.UploadedFilesCount, d.MonthlyReportDetail.ReportedCasesCount, d.MonthlyReportDetail.FinalizedDocumnetsCount,
                    d.MonthlyReport!.Sum(m => m.GeneratedFiles), d.Qualification!.Sum(m => m.Count))));
                // Recent files stay at two whatever the period.
                Assert.Equal(2, d.RecentFiles!.Count);
            }

            // A report the staff member uploads reaches the chart through its cases' uploader.
            var town = await _host.Db().PoliceTemplates.Where(t => t.UserId == org.Id).Select(t => t.Id).SingleAsync();
            await TemplateFiles.Report(_host, town, staff.Id, new { }, new { });
            // The staff member's two new cases raise today's generated files from 4 to 6.
            Assert.Equal(6, (await Dashboard.GetDashboardStats("daily", null, null, org.Id)).MonthlyReport!.Single().GeneratedFiles);
        }

        [Fact]
        public async Task DashboardStats_of_an_unknown_user_answers_500()
        {
            // DashboardStats turns the failure into a 500 with no data, while GetDashboardStats
            // itself throws for a user that does not exist.
            var resp = await Dashboard.DashboardStats("daily", null, null, Guid.NewGuid());
            Assert.Equal(500, resp.StatusCode);
            Assert.Null(resp.Data);
            await Assert.ThrowsAsync<NullReferenceException>(() => Dashboard.GetDashboardStats("daily", null, null, Guid.NewGuid()));
        }

        [Fact]
        public async Task GetMonthlyReport_and_GetProfitModelDashboardCounts_count_files_cases_and_qualifications_per_day()
        {
            var (org, _) = await OrganisationWithCases(_host, "dash-monthly@org.test");
            var today = DateTime.UtcNow.Date;

            // There is one row for today: R1 as the only counted file since R2 is avoided, its
            // three cases, one finalized case and one converted case.
            var daily = Assert.Single(await Dashboard.GetMonthlyReport(org.Id, "daily", null, null));
            Assert.Equal((1, 3, 1, 1), (daily.FilesCounts, daily.CasesCounts, daily.FinalizedCounts, daily.ConvertedCounts));
            var yesterday = Assert.Single(await Dashboard.GetMonthlyReport(org.Id, "yesterday", null, null));
            Assert.Equal((0, 0, 0, 0), (yesterday.FilesCounts, yesterday.CasesCounts, yesterday.FinalizedCounts, yesterday.ConvertedCounts));
            // Weekly gives seven daily rows, with today's figures on today's row and none
            // elsewhere.
            var weekly = await Dashboard.GetMonthlyReport(org.Id, "weekly", null, null);
            Assert.Equal(7, weekly.Count);
            Assert.Equal((1, 3, 1, 1), weekly.Where(r => r.DateTime.Date == today).Select(r => (r.FilesCounts, r.CasesCounts, r.FinalizedCounts, r.ConvertedCounts)).Single());
            Assert.Equal(3, weekly.Sum(r => r.CasesCounts));
            // Custom rows include both end days, so two days back to tomorrow gives four rows, and
            // the cases sit on the third row, today.
            var custom = await Dashboard.GetMonthlyReport(org.Id, "custom", today.AddDays(-2), today.AddDays(1));
            Assert.Equal(new[] { 0, 0, 3, 0 }, custom.Select(r => r.CasesCounts));
            Assert.Equal(new[] { 0, 0, 1, 0 }, custom.Select(r => r.FilesCounts));
            // Monthly has one row per day of the current month.
            Assert.Equal(DateTime.DaysInMonth(today.Year, today.Month), (await Dashboard.GetMonthlyReport(org.Id, "monthly", null, null)).Count);

            // Profit model counts come from c1 qualified, c2 unqualified and c0 stand-by, all set
            // today.
            var profit = Assert.Single(await Dashboard.GetProfitModelDashboardCounts(org.Id, "daily", null, null));
            Assert.Equal((1, 1, 1), (profit.QualifiedCounts, profit.UnQualifiedCounts, profit.StandByCounts));
            var none = Assert.Single(await Dashboard.GetProfitModelDashboardCounts(org.Id, "yesterday", null, null));
            Assert.Equal((0, 0, 0), (none.QualifiedCounts, none.UnQualifiedCounts, none.StandByCounts));
            var week = await Dashboard.GetProfitModelDashboardCounts(org.Id, "weekly", null, null);
            Assert.Equal((7, 1, 1, 1), (week.Count, week.Sum(r => r.QualifiedCounts), week.Sum(r => r.UnQualifiedCounts), week.Sum(r => r.StandByCounts)));
            // A custom range from yesterday to tomorrow gives three daily rows.
            var range = await Dashboard.GetProfitModelDashboardCounts(org.Id, "custom", today.AddDays(-1), today.AddDays(1));
            Assert.Equal(new[] { (0, 0, 0), (1, 1, 1), (0, 0, 0) }, range.Select(r => (r.QualifiedCounts, r.UnQualifiedCounts, r.StandByCounts)));
            Assert.Empty((await Dashboard.GetProfitModelDashboardCounts(org.Id, "lastyear", null, null)).Where(r => r.QualifiedCounts + r.UnQualifiedCounts + r.StandByCounts > 0));

            // Another organisation's reports, made late on the last day of last week (two cases), last
            // month and last year, on the 1st of last month and of the quarter, and yesterday; their
            // cases are qualified when made and finalized at Done. Expected figures are counted here.
            var now = DateTime.UtcNow;
            // Counts days back to this week's Monday: Sunday (0) gives (0+6)%7 = 6, and Wednesday
            // (3) gives 2.
            var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            // The quarter's first month is (month-1)/3*3+1: August gives 7/3*3+1 = 7, which is
            // July, and March gives 1.
            var (month, quarter, year) = (new DateTime(today.Year, today.Month, 1), new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1), new DateTime(today.Year, 1, 1));
            // Each row holds a report's creation time, its cases' finalize time and its case
            // count. For example, monday minus 4 hours is 20:00 on last week's Sunday, and today
            // minus 2 hours is 22:00 yesterday.
            var rows = new (DateTime Made, DateTime Done, int N)[] { (monday.AddHours(-4), monday.AddHours(-3), 2), (month.AddHours(-9), month.AddHours(-8), 1),
                (month.AddMonths(-1).AddHours(10), month.AddMonths(-1).AddHours(34), 1), (year.AddHours(-6), year.AddHours(6), 1), (quarter.AddHours(10), quarter.AddHours(11), 1), (today.AddHours(-2), now, 1) };
            var other = await _host.Organisation("dash-periods@org.test");
            var town = await Files.PoliceTemplate(_host, other, "City");
            var db = _host.Db();
            foreach (var (made, done, n) in rows)
            {
                var report = await TemplateFiles.Report(_host, town, other.Id, Enumerable.Repeat<object>(new { }, n).ToArray());
                // Backdates the report, then sets every status date of its cases to the same time
                // and finalizes them at Done.
                await db.Reports.Where(r => r.Id == report).ExecuteUpdateAsync(s => s.SetProperty(r => r.CreatedAt, made));
                await db.Cases.Where(c => c.ReportId == report).ExecuteUpdateAsync(s => s.SetProperty(c => c.CreatedAt, made).SetProperty(c => c.QualifiedDate, made).SetProperty(c => c.UnQualifiedDate, made)
                    .SetProperty(c => c.StandByDate, made).SetProperty(c => c.FinalizedDate, done).SetProperty(c => c.Status, CaseStatuses.Finalized).SetProperty(c => c.FinalizeState, "finalize"));
            }
            // Cases sums the case counts of rows whose Made, or Done when done is set, lies in
            // [from, to). Count adds the report count, one per row, giving (files, cases,
            // finalized).
            int Cases(DateTime from, DateTime to, bool done = false) => rows.Where(r => (done ? r.Done : r.Made) is var t && t >= from && t < to).Sum(r => r.N);
            (int, int, int) Count(DateTime from, DateTime to) => (rows.Count(r => r.Made >= from && r.Made < to), Cases(from, to), Cases(from, to, true));
            // Days lists only days that have reports, with their case totals; the dashboard's
            // charts skip empty days, unlike GetMonthlyReport.
            IEnumerable<(DateTime, int)> Days(DateTime from, DateTime to) => rows.Where(r => r.Made >= from && r.Made < to).GroupBy(r => r.Made.Date).OrderBy(g => g.Key).Select(g => (g.Key, g.Sum(r => r.N)));
            // Expects count buckets starting at first, stepping by day or by month, each holding
            // Count of its own half-open window; first and to are passed through as the period
            // dates.
            async Task Rows(string type, DateTime first, int count, bool months, DateTime? to = null)
            {
                DateTime At(int i) => months ? first.AddMonths(i) : first.AddDays(i);
                Assert.Equal(Enumerable.Range(0, count).Select(i => (At(i), Count(At(i), At(i + 1)))),
                    (await Dashboard.GetMonthlyReport(other.Id, type, first, to)).Select(r => (r.DateTime, (r.FilesCounts, r.CasesCounts, r.FinalizedCounts))));
            }
            await Rows("lastweek", monday.AddDays(-7), 7, false);
            await Rows("weekly", monday, 7, false);
            // Last month's day count comes from subtracting the two month starts, for example 31
            // when the current month is August.
            await Rows("lastmonth", month.AddMonths(-1), (month - month.AddMonths(-1)).Days, false);
            await Rows("monthly", month, DateTime.DaysInMonth(today.Year, today.Month), false);
            await Rows("quarterly", quarter, 3, true);
            await Rows("yearly", year, 12, true);
            await Rows("lastyear", year.AddYears(-1), 12, true);
            // An end one tick before tomorrow still yields only yesterday and today.
            await Rows("custom", today.AddDays(-1), 2, false, today.AddDays(1).AddTicks(-1));
            // From and to both equal to yesterday give a single row.
            await Rows("custom", today.AddDays(-1), 1, false, today.AddDays(-1));
            // An unknown type gives the seven local days ending today.
            await Rows("anything", DateTime.Now.Date.AddDays(-6), 7, false);

            // Last week's totals use the Monday-to-Monday window, and its chart and qualification
            // rows list only days with reports.
            var lastweek = await Dashboard.GetDashboardStats("lastweek", null, null, other.Id);
            Assert.Equal(Count(monday.AddDays(-7), monday), (lastweek.MonthlyReportDetail!.UploadedFilesCount, lastweek.MonthlyReportDetail.ReportedCasesCount, lastweek.MonthlyReportDetail.FinalizedDocumnetsCount));
            Assert.Equal(Days(monday.AddDays(-7), monday), lastweek.MonthlyReport!.Select(m => (m.DateTime, m.GeneratedFiles)));
            Assert.Equal(Days(monday.AddDays(-7), monday), lastweek.Qualification!.Select(q => (q.DateTime, q.Count)));
            Assert.Equal(Days(month.AddMonths(-1), month), (await Dashboard.GetDashboardStats("lastmonth", null, null, other.Id)).MonthlyReport!.Select(m => (m.DateTime, m.GeneratedFiles)));
            // Profit model rows for last week cover all seven days, and each count equals the
            // cases made that day, since all three status dates were set to Made.
            Assert.Equal(Enumerable.Range(-7, 7).Select(i => monday.AddDays(i)).Select(d => (d, Cases(d, d.AddDays(1)), Cases(d, d.AddDays(1)), Cases(d, d.AddDays(1)))),
                (await Dashboard.GetProfitModelDashboardCounts(other.Id, "lastweek", null, null)).Select(r => (r.DateTime, r.QualifiedCounts, r.UnQualifiedCounts, r.StandByCounts)));
            foreach (var type in new[] { "yesterday", "custom" }) // custom: the whole of a plain end date
            {
                // Both calls give one row whose three counts all equal yesterday's cases.
                var y = Assert.Single(await Dashboard.GetProfitModelDashboardCounts(other.Id, type, today.AddDays(-1), today.AddDays(-1)));
                Assert.Equal(Enumerable.Repeat(Cases(today.AddDays(-1), today), 3), new[] { y.QualifiedCounts, y.UnQualifiedCounts, y.StandByCounts });
            }
        }

        [Fact]
        public async Task DownloadFileCountsCsv_gives_the_document_type_shares_of_each_staff_role()
        {
            var org = await _host.Organisation("dash-docs@org.test");
            var db = _host.Db();
            // These rows are saved first so the document types have ids before the documents that
            // point at them.
            var project = new Project { Id = Guid.NewGuid(), ParentId = org.Id };
            Contact Contact(string platform) => new() { Identity = Guid.NewGuid(), Plateform = platform, ParentId = org.Id };
            var (consultant, officer, accountant) = (Contact("SUSTAINABILITY"), Contact("SUSTAINABILITY"), Contact("ACCOUNTANT"));
            var (invoice, contract) = (new DocumentType { DisplayName = "Invoice" }, new DocumentType { DisplayName = "Contract" });
            db.AddRange(project, consultant, officer, accountant, invoice, contract);
            await db.SaveChangesAsync();
            // Every document shares the project, the consultant and the officer; only the
            // accounting contact varies, and inactive documents are left out of the counts below.
            SupportingDocument Doc(DocumentType type, DateTime date, Contact account, bool active = true) => new()
            { ProjectId = project.Id, IsActive = active, DocType = type.Id, InputDate = date, ConsultantId = consultant.Identity, SustProgressOfficerId = officer.Identity, AccountProgressOfficerId = account.Identity };
            var now = DateTime.Now;
            // Today's active documents are two invoices and one contract; another contract is
            // dated yesterday, and a further one is inactive.
            db.AddRange(Doc(invoice, now, accountant), Doc(invoice, now, accountant), Doc(contract, now, consultant), Doc(contract, now.AddDays(-1), accountant), Doc(contract, now, accountant, active: false));
            await db.SaveChangesAsync();

            var today = await Dashboard.DownloadFileCountsCsv("Today", null, null, org.Id);
            // Accepted shares come from today's two invoices and one contract, 2/3 = 66.67 and 1/3
            // = 33.33, largest first; pending shares match.
            Assert.Equal(new[] { 66.67m, 33.33m }, today.AcceptedDocuments!);
            Assert.Equal(new[] { 66.67m, 33.33m }, today.PendingDocuments!);
            // Rejected counts only documents whose accounting contact is the accountant, which
            // leaves today's two invoices at 100.
            Assert.Equal(new[] { 100m }, today.RejectedDocuments!);
            var yesterday = await Dashboard.DownloadFileCountsCsv("Yesterday", null, null, org.Id);
            // Yesterday holds only the accountant's contract, so both accepted and rejected are
            // 100.
            Assert.Equal(new[] { 100m, 100m }, yesterday.AcceptedDocuments!.Concat(yesterday.RejectedDocuments!));
            // From yesterday's midnight to an hour ahead, two invoices and two contracts give 50
            // and 50. The consultant's contract drops out of rejected, leaving a 2 to 1 split.
            var range = await Dashboard.DownloadFileCountsCsv("custom", now.Date.AddDays(-1), now.AddHours(1), org.Id);
            Assert.Equal(new[] { 50m, 50m }, range.AcceptedDocuments!);
            Assert.Equal(new[] { 66.67m, 33.33m }, range.RejectedDocuments!);
            Assert.Equal(new[] { 66.67m, 33.33m }, (await Dashboard.GetDashboardStats("Today", null, null, org.Id)).AcceptedDocuments!);

            // Late on the last day of last week (the only invoice of a past period), last month, last year,
            // last quarter, this quarter and this year.
            var monday = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7));
            var (month, quarter, year) = (new DateTime(now.Year, now.Month, 1), new DateTime(now.Year, (now.Month - 1) / 3 * 3 + 1, 1), new DateTime(now.Year, 1, 1));
            var late = new[] { month.AddHours(-9), year.AddHours(-6), quarter.AddHours(-4), quarter.AddMonths(3).AddHours(-4), year.AddYears(1).AddHours(-3) };
            // All six of these documents have the accountant as accounting contact.
            db.AddRange(late.Select(d => Doc(contract, d, accountant)).Append(Doc(invoice, monday.AddHours(-4), accountant)));
            await db.SaveChangesAsync();
            // Each document's type and date, and whether its accounting officer is the accountant.
            var dates = late.Select(d => (contract, d, true)).Concat(new[] { (invoice, now, true), (invoice, now, true), (contract, now, false), (contract, now.AddDays(-1), true), (invoice, monday.AddHours(-4), true) });
            // Shares counts documents per type inside [from, to), optionally only the
            // accountant's, orders the counts from largest down, and gives each as a percentage
            // rounded to two places, space separated; counts 2 and 1 give "66.67 33.33". The
            // inactive contract is left out of dates, just as it is left out of the counts.
            string Shares(DateTime from, DateTime to, bool accountant = false)
            {
                var n = dates.Where(d => d.Item2 >= from && d.Item2 < to && (d.Item3 || !accountant)).GroupBy(d => d.Item1).Select(g => g.Count()).OrderDescending().ToArray();
                return string.Join(" ", n.Select(c => Math.Round((decimal)c * 100 / n.Sum(), 2)));
            }
            // DownloadFileCountsCsv uses other period names than the dashboard, such as
            // "Last_Week" against "lastweek"; All_Time takes every document, including the
            // future-dated ones.
            foreach (var (type, from, to) in new[] { ("Last_Week", monday.AddDays(-7), monday), ("Previous_Month", month.AddMonths(-1), month), ("Last_Year", year.AddYears(-1), year),
                ("Previous_Quarter", quarter.AddMonths(-3), quarter), ("Current_Quarter", quarter, quarter.AddMonths(3)), ("Current_Year", year, year.AddYears(1)), ("All_Time", DateTime.MinValue, DateTime.MaxValue) })
                Assert.Equal((type, Shares(from, to), Shares(from, to), Shares(from, to, true)), await Dashboard.DownloadFileCountsCsv(type, null, null, org.Id) is var csv
                    ? (type, string.Join(" ", csv.AcceptedDocuments!), string.Join(" ", csv.PendingDocuments!), string.Join(" ", csv.RejectedDocuments!)) : default);
            // The dashboard shows the shares of its own period.
            Assert.Equal(Shares(year.AddYears(-1), year), string.Join(" ", (await Dashboard.GetDashboardStats("lastyear", null, null, org.Id)).AcceptedDocuments!));
        }
    }
}

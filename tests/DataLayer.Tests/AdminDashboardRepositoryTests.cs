/*
 * Runs the admin dashboard end to end against the shared TestHost. Three organisations are given
 * firm names and countries, and two of them pay for the monthly package through the fake Stripe.
 * One is then expired and one blocked, and the dashboard is read for several periods. Every period
 * is measured from the moment the data is created, so rows written during the test fall in the
 * daily, weekly and custom ranges and outside yesterday and lastyear. Later steps rewrite creation
 * dates in the database to move data into last week, so the assertions before that point depend on
 * the original timestamps.
 */
using DataLayer.Configurations;
using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.Dtos.AdminDtos.SubscriberDto;
using DataLayer.Dtos.BillingDtos;
using DataLayer.Dtos.Dashboard;
using DataLayer.Repository.AdminRepo.AdminDashboardRepo;
using DataLayer.Repository.AdminRepo.AdminSubscriberRepo;
using DataLayer.Repository.BillingRepo;
using GarsaLia.Configurations;
using GarsaLia.Models;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Tests
{
    /// <summary>
    /// xUnit builds one TestHost for the class and hands it to each test, so its database and fakes
    /// carry over between the facts of this class.
    /// </summary>
    public class AdminDashboardRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public AdminDashboardRepositoryTests(TestHost host) => _host = host;

        /// <summary>
        /// Reads (uploaded files, reported cases, finalized documents) from a stats DTO; the
        /// null-forgiving operators make it throw if the DTO or its monthly detail is null rather
        /// than return zeros.
        /// </summary>
        private static (int, int, int) Files(GlobalDashboardDto? d) =>
            (d!.MonthlyReportDetail!.UploadedFilesCount, d.MonthlyReportDetail.ReportedCasesCount, d.MonthlyReportDetail.FinalizedDocumnetsCount);

        [Fact]
        public async Task DashboardStats_counts_subscribers_countries_revenue_organisations_and_files_of_the_period()
        {
            var subscribers = _host.Get<IAdminSubscriberRepository>();
            // Sets firm name and country through the admin subscriber repository, asserts the
            // update answered 200 and hands back the same user, so the call can wrap the
            // organisation's creation inline.
            async Task<User> Subscriber(User org, string firm, string country)
            {
                Assert.Equal(200, (await subscribers.UpdateSubscriberProfile(new UpdateSubscriberDto { FirmName = firm, Country = country }, org.Id)).StatusCode);
                return org;
            }
            // Alpha has the files of OrganisationWithCases: one counted report (R1, three cases, one finalized) and R2 avoided.
            var alpha = await Subscriber((await DashboardRepositoryTests.OrganisationWithCases(_host, "adm-alpha@org.test")).Org, "Alpha", "Norway");
            var bravo = await Subscriber(await _host.Organisation("adm-bravo@org.test"), "Bravo", "Norway");
            var charlie = await Subscriber(await _host.Organisation("adm-charlie@org.test"), "Charlie", "Chad");
            var plan = await _host.Db().Packages.FirstAsync(p => p.PackageType == PackageType.Monthly);
            // With charges approved and the Stripe keys saved, ChoosePlan can take payment; these
            // two payments are the revenue the dashboard reports as twice the package amount.
            _host.Stripe.ApproveCharges = true;
            await _host.SaveStripeKeys();
            foreach (var org in new[] { alpha, bravo })
            {
                var card = new SubscribePlanDto { PlanId = plan.Id, CardNumber = "4242424242424242", ExpirationDate = "12/35", Cvv = "123", CardHolderName = "Olga Owner", Country = "Norway", State = "Oslo", City = "Oslo", Address1 = "Main 1" };
                Assert.Equal(200, (await _host.Get<IBillingRepository>().ChoosePlan(card, org.Id, default)).StatusCode);
            }
            // Bravo's package is expired and Charlie is blocked, giving the one Expired and one
            // Blocked organisation; Alpha, having paid, is listed as Renewed.
            Assert.Equal(200, (await subscribers.UpdateSubscriberPackage("expire", 0, bravo.Id)).StatusCode);
            Assert.Equal(200, (await subscribers.UpdateSubscriberStatus(UserStatuses.Blocked, charlie.Id)).StatusCode);
            var admin = _host.Get<IAdminDashboardRepository>();

            // DashboardStats wraps the stats in a status response, while GetDashboardStats, used
            // below, returns the stats object directly.
            var resp = await admin.DashboardStats("daily");
            Assert.Equal((200, "Data found."), (resp.StatusCode, resp.Title));
            var daily = (ViewDashboardStats)resp.Data!;
            Assert.Equal((2, 1, 1, 1), (daily.ActiveSubscribers, daily.BlockedSubscribers, daily.ExpiredSubscribers, daily.RenewedSubscribers));
            // Three subscriber rows, and only the last one shows a count of one for each template
            // and for finalized documents.
            Assert.Equal(new[] { (0, 0, 0), (0, 0, 0), (1, 1, 1) }, daily.subscriberStats!.Select(s => (s.PoliceTemplateCount, s.CoverTemplateCount, s.FinalizedDocumentsCount)));
            Assert.Equal(new[] { ("Chad", 1), ("Norway", 2) }, daily.countryStats!.OrderBy(c => c.Country).Select(c => (c.Country, c.UserCount)));
            Assert.Equal((2 * plan.Amount, 2), (daily.revenueStats!.TotalRevenue, daily.revenueStats.PaymentsCount));
            var firms = new[] { (alpha.Id, "Alpha", "Renewed"), (bravo.Id, "Bravo", "Expired"), (charlie.Id, "Charlie", "Blocked") };
            Assert.Equal(firms, daily.Organizations!.Select(f => (f.Id, f.Label!, f.Status)));
            // GetAllOrganizations yields the same id, label and status triples, in the same order,
            // as the dashboard's organisation list.
            Assert.Equal(firms, (await admin.GetAllOrganizations()).Select(f => (f.Id, f.Label!, f.Status)));
            Assert.Equal((1, 3, 1), Files(daily.DashboardDataCounts));

            // Everything was created today, so yesterday counts nothing, yet the organisation list
            // is not limited to the period and still holds all three.
            var yesterday = await admin.GetDashboardStats("yesterday");
            Assert.Equal((0, 0, 0, 0), (yesterday.ActiveSubscribers, yesterday.BlockedSubscribers, yesterday.ExpiredSubscribers, yesterday.RenewedSubscribers));
            Assert.Empty(yesterday.subscriberStats!);
            Assert.Empty(yesterday.countryStats!);
            Assert.Equal((0m, 0), (yesterday.revenueStats!.TotalRevenue, yesterday.revenueStats.PaymentsCount));
            Assert.Equal(3, yesterday.Organizations!.Count);
            Assert.Equal((0, 0, 0), Files(yesterday.DashboardDataCounts));

            // An unknown period counts over all time and leaves the two per-period lists null.
            var any = await admin.GetDashboardStats("anything");
            Assert.Equal((2, 1, 1, 1, 2), (any.ActiveSubscribers, any.BlockedSubscribers, any.ExpiredSubscribers, any.RenewedSubscribers, any.revenueStats!.PaymentsCount));
            Assert.Null(any.subscriberStats);
            Assert.Null(any.countryStats);

            var range = (DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));
            // The last argument limits file counts to one organisation: Alpha owns the counted
            // report and Charlie has no files.
            Assert.Equal((1, 3, 1), Files((await admin.GetDashboardStats("weekly", null, null, alpha.Id)).DashboardDataCounts));
            Assert.Equal((0, 0, 0), Files((await admin.GetDashboardStats("weekly", null, null, charlie.Id)).DashboardDataCounts));
            // A custom range of one hour either side of now covers every file when no organisation
            // is given, while lastyear excludes files made today.
            Assert.Equal((1, 3, 1), Files(await admin.DownloadFileCountsCsv("custom", range.Item1, range.Item2, null)));
            Assert.Equal((0, 0, 0), Files(await admin.DownloadFileCountsCsv("lastyear", null, null, alpha.Id)));
            Assert.Equal(3, (await admin.GetDashboardStats("custom", range.Item1, range.Item2)).countryStats!.Sum(c => c.UserCount));

            // Charlie and both payments moved to last Sunday 20:00, which is last week on any day.
            var lastSunday = DateTime.UtcNow.Date.AddDays(-(((int)DateTime.UtcNow.DayOfWeek + 6) % 7)).AddHours(-4);
            // Worked example: on a Wednesday DayOfWeek is 3 and (3 + 6) % 7 = 2, so today minus
            // two days is Monday 00:00 and four hours less is the Sunday before at 20:00. On a
            // Sunday (0) the offset is 6, which lands on the Sunday a week earlier.
            await _host.Db().Users.Where(u => u.Id == charlie.Id).ExecuteUpdateAsync(s => s.SetProperty(u => u.CreatedAt, lastSunday));
            await _host.Db().Payments.ExecuteUpdateAsync(s => s.SetProperty(p => p.CreatedAt, lastSunday));
            var lastweek = await admin.GetDashboardStats("lastweek");
            // Only Charlie's creation date was moved, so just the blocked count reaches last week,
            // while both payments moved too and keep the full revenue.
            Assert.Equal((0, 1, 0, 0, 2 * plan.Amount, 2), (lastweek.ActiveSubscribers, lastweek.BlockedSubscribers, lastweek.ExpiredSubscribers, lastweek.RenewedSubscribers, lastweek.revenueStats!.TotalRevenue, lastweek.revenueStats.PaymentsCount));
            Assert.Equal(new[] { ("Chad", 1) }, lastweek.countryStats!.Select(c => (c.Country, c.UserCount)));
            Assert.Single(lastweek.subscriberStats!);
            // Ten newer organisations leave Charlie in last week's table.
            for (var i = 0; i < 10; i++) await _host.Organisation($"adm-new{i}@org.test");
            Assert.Single((await admin.GetDashboardStats("lastweek")).subscriberStats!);

            // A section that fails (here on a closed context) answers 500 with its message.
            var closed = _host.Db();
            await closed.DisposeAsync();
            // Built by hand around the disposed context instead of resolved from the host, with
            // the other two dependencies passed as null; the failure comes back as a 500 response
            // with no data rather than as an exception.
            var failed = await new AdminDashboardRepository(closed, null!, null!).DashboardStats("daily");
            Assert.Equal(500, failed.StatusCode);
            Assert.Null(failed.Data);
            Assert.Contains("disposed", failed.Title);
        }
    }
}

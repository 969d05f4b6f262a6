/*
 * Seeds one parent's question banks, their options, two dated attempts and three registrations
 * straight into the context, then reads them back through the dashboard repository. The
 * qualification breakdown is checked unfiltered, for February alone, and for a range that ends
 * before any attempt. The monthly report is then checked over the same rows. Both reports are
 * traced from one shared set of selections.
 */
using DataLayer.Entities;
using DataLayer.Repository.DashboardRepo;

namespace DataLayer.Tests
{
    /// <summary>
    /// No job fills the question-bank tables, so the test inserts their rows through the context.
    /// </summary>
    public class QuestionBankDashboardTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public QuestionBankDashboardTests(TestHost host) => _host = host;

        [Fact]
        public async Task Qualification_breakdown_shares_the_chosen_options_and_the_monthly_report_counts_each_test()
        {
            var db = _host.Db();
            var parent = Guid.NewGuid();
            var basic = new QuestionBank { ParentId = parent, TestTypeId = 1, IsTestActive = true, IsAdvanceTest = true };
            var cbt = new QuestionBank { ParentId = parent, TestTypeId = 3, IsTestActive = true };
            // Belongs to another parent, so its Female option must stay out of this parent's
            // breakdown.
            var other = new QuestionBank { ParentId = Guid.NewGuid(), TestTypeId = 2, IsTestActive = true };
            var (female, male, yes, elsewhere) = (new QuestionOption { QuestionBank = basic, OptionText = "Female" }, new QuestionOption { QuestionBank = basic, OptionText = "Male" },
                new QuestionOption { QuestionBank = cbt, OptionText = "Yes" }, new QuestionOption { QuestionBank = other, OptionText = "Female" });
            // January picks Female and Yes; February picks Male, Female and the other parent's
            // Female.
            var (jan, feb) = (new Attempt { AttemptDate = new DateTime(2025, 1, 15) }, new Attempt { AttemptDate = new DateTime(2025, 2, 3) });
            db.AddRange(female, male, yes, elsewhere, jan, feb,
                new UserOption { Attempt = jan, Option = female }, new UserOption { Attempt = jan, Option = yes },
                new UserOption { Attempt = feb, Option = male }, new UserOption { Attempt = feb, Option = female }, new UserOption { Attempt = feb, Option = elsewhere },
                new UserDetail { CreatedAt = new DateTime(2025, 1, 20) }, new UserDetail { CreatedAt = new DateTime(2025, 1, 21) }, new UserDetail { CreatedAt = new DateTime(2025, 2, 1) });
            await db.SaveChangesAsync();
            var repo = _host.Get<IDashboardRepository>();

            // Percent is taken over the options the breakdown counts, of its organisation and period.
            var all = await repo.GetQualificationBreakDown(parent, null, null, "custom");
            // Unfiltered, the parent's selections are Female twice, Male once and Yes once, four
            // in all: 2/4 gives 50 and 1/4 gives 25.
            Assert.Equal(new[] { ("Female", 2, 50d), ("Male", 1, 25d), ("Yes", 1, 25d) }, all.OrderByDescending(x => x.Count).ThenBy(x => x.Label).Select(x => (x.Label!, x.Count, x.Percent)));
            // The order the repository returns puts the largest count first.
            Assert.Equal(2, all[0].Count);
            var february = await repo.GetQualificationBreakDown(parent, new DateTime(2025, 2, 1), new DateTime(2025, 2, 28), "custom");
            // Only the February attempt counts here: one Female and one Male, so each is 1/2, or
            // 50 percent.
            Assert.Equal(new[] { ("Female", 1, 50d), ("Male", 1, 50d) }, february.OrderBy(x => x.Label).Select(x => (x.Label!, x.Count, x.Percent)));
            // An end date before the January attempt leaves no selections, so the result is an
            // empty list.
            Assert.Empty(await repo.GetQualificationBreakDown(parent, null, new DateTime(2024, 12, 31), "custom"));

            var months = await repo.GetMonthlyReport();
            // Months come from attempt dates, and Registered comes from CreatedAt: two in January,
            // one in February. February's Female count of 2 includes the other parent's option, so
            // this report is not limited to one parent.
            Assert.Equal(new[] { ("01-2025", 2, 1, 1, 0, 1, 1, 0), ("02-2025", 1, 2, 2, 1, 0, 2, 0) },
                months.Select(m => (m.MonthName!, m.Registered, m.Female, m.VBT4, m.VBT10, m.CBT, m.G100, m.G150)));
        }
    }
}

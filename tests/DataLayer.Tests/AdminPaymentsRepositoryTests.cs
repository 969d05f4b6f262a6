/*
 * Checks the admin payment listing after two organisations subscribe to different plans: paging,
 * newest-first order, date formatting, case-insensitive text filters and date bounds. Each
 * Subscribe call adds one payment dated now, so both fall inside today's range.
 */
using DataLayer.Dtos.BillingDtos;
using DataLayer.Repository.AdminRepo.AdminPaymentsRepo;
using DataLayer.Repository.BillingRepo;

namespace DataLayer.Tests
{
    public class AdminPaymentsRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public AdminPaymentsRepositoryTests(TestHost host) => _host = host;

        /// <summary>
        /// Creates an organisation and pays for the given plan; approval is switched off again
        /// before the assertion, so even a failing charge does not leave the shared fake approving.
        /// </summary>
        private async Task Subscribe(string email, string plan)
        {
            var org = await _host.Organisation(email);
            _host.Stripe.ApproveCharges = true;
            await _host.SaveStripeKeys();
            var paid = await _host.Get<IBillingRepository>().ChoosePlan(new SubscribePlanDto
            {
                PlanId = Guid.Parse(plan), CardNumber = "5555555555554444", ExpirationDate = "12/30",
                Cvv = "123", CardHolderName = "Olga Owner", Country = "US", State = "NY", City = "Albany", Address1 = "1 Main St",
            }, org.Id, CancellationToken.None);
            _host.Stripe.ApproveCharges = false;
            Assert.Equal(200, paid.StatusCode);
        }

        [Fact]
        public async Task Payments_are_listed_paged_and_filtered_by_name_email_package_and_date()
        {
            await Subscribe("one@pay.test", "86364348-2ab3-47e6-a165-021d07294822");
            await Subscribe("two@pay.test", "57136354-6f1c-43f6-ba09-9f123d487ed9");
            var repo = _host.Get<IAdminPaymentsRepository>();
            var today = DateTime.UtcNow.Date;

            // Page index 0 with page size 1 over today only: two payments give two pages, a next
            // page and no previous one.
            var resp = await repo.ViewAllPayments(0, 1, null!, null!, null!, today, today);

            Assert.Equal((200, "Data found."), (resp.StatusCode, resp.Title));
            var page = TestHost.Json(resp.Data);
            Assert.Equal((2, 2, true, false), ((int)page["totalItems"]!, (int)page["totalPages"]!, (bool)page["hasNextPage"]!, (bool)page["hasPreviousPage"]!));
            // The first row is the later payment, so the list runs newest first; dates are
            // rendered as full month name, two-digit day and year.
            var newest = page["Data"]![0]!;
            Assert.Equal(("two@pay.test", "Olga Owner", "Enterprise", 199m, today.ToString("MMMM dd, yyyy")),
                ((string)newest["Email"]!, (string)newest["UserName"]!, (string)newest["PackageName"]!, (decimal)newest["Amount"]!, (string)newest["Date"]!));

            // Name, email and package filters ignore case and match parts of the text. Both payers
            // share the card holder name, and the email part narrows the result to the first
            // payer, whose plan lists at 9.
            var filtered = TestHost.Json((await repo.ViewAllPayments(0, 10, "olga OWNER", "ONE@", "start", null, null)).Data);
            Assert.Equal(("one@pay.test", 9m), ((string)filtered["Data"]!.Single()["Email"]!, (decimal)filtered["Data"]![0]!["Amount"]!));
            // An empty result answers 404 rather than an empty page: a start date of tomorrow, an
            // end date of yesterday and an unmatched package each find nothing.
            Assert.Equal(404, (await repo.ViewAllPayments(0, 10, null!, null!, null!, today.AddDays(1), null)).StatusCode);
            Assert.Equal(404, (await repo.ViewAllPayments(0, 10, null!, null!, null!, null, today.AddDays(-1))).StatusCode);
            Assert.Equal(404, (await repo.ViewAllPayments(0, 10, null!, null!, "gold", null, null)).StatusCode);
        }
    }
}

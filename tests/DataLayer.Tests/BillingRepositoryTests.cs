/*
 * Tests that ChoosePlan charges a card through the fake Stripe and, on success, stores a payment
 * and billing info, mails a receipt, and feeds the package list, active billing and billing
 * history. They also check that keyless, invalid-card, far-expiry and declined attempts store no
 * payment. Plan builds a request for the fixed monthly package with an overridable card number and
 * expiry. Stripe keys live in PaymentSettings: the first test deletes them to show ChoosePlan
 * fails without them, then saves them again through the host. ApproveCharges is turned on only
 * around the successful call, so other charges in the shared host are declined.
 */
using DataLayer.Dtos.BillingDtos;
using DataLayer.Repository.BillingRepo;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Tests
{
    public class BillingRepositoryTests : IClassFixture<TestHost>
    {
        /// <summary>
        /// Id of the seeded package that the assertions read back as the Professional monthly plan
        /// at 29.
        /// </summary>
        private static readonly Guid ProMonthly = Guid.Parse("5e071132-6130-4824-ae5a-d854b94d4f80");
        private readonly TestHost _host;
        public BillingRepositoryTests(TestHost host) => _host = host;

        private static SubscribePlanDto Plan(string number = "4242424242424242", string expiry = "12/30") => new()
        {
            PlanId = ProMonthly, CardNumber = number, ExpirationDate = expiry, Cvv = "123", CardHolderName = "Olga Owner",
            Country = "US", State = "NY", City = "Albany", Address1 = "1 Main St",
        };

        [Fact]
        public async Task A_plan_paid_through_stripe_is_stored_listed_as_active_and_in_the_history()
        {
            var org = await _host.Organisation("billing@prms.test");
            var repo = _host.Get<IBillingRepository>();
            _host.Stripe.ApproveCharges = true;
            // Removing the stored keys makes ChoosePlan fail with 404, and no charge reaches
            // Stripe and no payment is stored.
            await _host.Db().PaymentSettings.ExecuteDeleteAsync();
            var noKeys = await repo.ChoosePlan(Plan(), org.Id, CancellationToken.None);
            Assert.Equal((404, "Error while processing payment."), (noKeys.StatusCode, noKeys.Title));
            Assert.False(await _host.Db().Payments.AnyAsync(p => p.UserId == org.Id) || _host.Stripe.Charges.Any(c => c.ReceiptEmail == org.Email));
            await _host.SaveStripeKeys();

            var resp = await repo.ChoosePlan(Plan(), org.Id, CancellationToken.None);
            // Reset right after the call, so later charges in the shared host decline again.
            _host.Stripe.ApproveCharges = false;

            Assert.Equal(200, resp.StatusCode);
            Assert.Equal("Professional plan subscribed successfully.", resp.Title);
            var receipt = Assert.IsType<PaymentSuccessfullDto>(resp.Data);
            // The receipt shows the card type with its last four digits, and the amount as "$ 29".
            Assert.Equal(("Visa 4242", "Olga Owner", "$ 29"), (receipt.PaymentType, receipt.RecipientName, receipt.AmountPaid));
            var payment = await _host.Db().Payments.AsNoTracking().SingleAsync(p => p.UserId == org.Id);
            Assert.Equal((receipt.TransactionId, 29m, 4242, "Visa", ProMonthly), (payment.TransactionId, payment.Amount, payment.CardLastFourDigits, payment.CardType, payment.PackageId));
            var charge = _host.Stripe.Charges.Single(c => c.ReceiptEmail == org.Email);
            // Stripe amounts are in cents, so 29 dollars is charged as 2900.
            Assert.Equal((charge.Id, charge.Customer, 2900), (payment.StripeTransactionId, payment.StripeCustomerId, charge.Amount));
            var billing = await _host.Db().BillingInfos.AsNoTracking().SingleAsync(b => b.UserId == org.Id);
            // The CVV is stored as a number, and the expiry "12/30" becomes the first day of that
            // month.
            Assert.Equal(("Olga Owner", "Albany", 123, new DateTime(2030, 12, 1)), (billing.CardHolderName, billing.City, billing.Cvv, billing.ExpirationDate));
            bool Paid(netDumbster.smtp.SmtpMessage m) => m.Headers["Subject"] == "Payment Successfull" && m.ToAddresses[0].Address == org.Email;
            // The receipt mail arrives without being awaited, so this polls up to 50 times at 100
            // ms, about 5 seconds, before asserting.
            for (var i = 0; i < 50 && !_host.Smtp.ReceivedEmail.Any(Paid); i++) await Task.Delay(100);
            var mail = Assert.Single(_host.Smtp.ReceivedEmail, Paid);
            Assert.Contains(receipt.TransactionId.ToString(), mail.MessageParts[0].BodyData);

            // Three monthly and three yearly packages are listed, and ActivePlanId points at the
            // plan just bought.
            var packages = TestHost.Json((await repo.ViewAllPackages(org.Id)).Data);
            Assert.Equal(3, packages["MonthlyPlan"]!.Count());
            Assert.Equal(3, packages["YearlyPlan"]!.Count());
            Assert.Equal(ProMonthly, (Guid)packages["ActivePlanId"]!);

            // The organisation and its staff member with the billing service both see the
            // organisation's active billing.
            foreach (var user in new[] { org, await AccountSteps.Staff(_host, org, "billing-staff@prms.test", "pw", "Billing & Invoicing") })
            {
                _host.SignIn(user);
                var active = await repo.ActiveBilling();
                Assert.Equal(200, active.StatusCode);
                var dto = Assert.IsType<ActiveBillingDto>(active.Data);
                Assert.Equal(("Professional", "$ 29", "Monthly", "Visa", 4242, "Olga Owner", "12/30"),
                    (dto.PlanName, dto.Amount, dto.duration, dto.cardType, dto.LastFourDigits, dto.CardHolderName, dto.CardExpiry));
                // The expiration is the payment's end date formatted as MM/dd/yyyy.
                Assert.Equal(payment.EndDate.ToString("MM/dd/yyyy"), dto.ExpirationDate);
            }
            // Signs the organisation back in, because the history call reads the signed-in user.
            _host.SignIn(org);

            var history = await repo.BillingHistory(0, 10);
            Assert.Equal(200, history.StatusCode);
            var page = TestHost.Json(history.Data);
            Assert.Equal((1, 1, false), ((int)page["totalCount"]!, (int)page["totalPages"]!, (bool)page["hasNext"]!));
            Assert.Equal(receipt.TransactionId, (long)page["records"]![0]!["TransactionId"]!);
        }

        [Fact]
        public async Task Unknown_cards_far_expiries_and_declined_charges_store_nothing()
        {
            var org = await _host.Organisation("declined@prms.test");
            var repo = _host.Get<IBillingRepository>();
            await _host.SaveStripeKeys();

            // An unrecognised card number is refused with 409 before any charge.
            var unknown = await repo.ChoosePlan(Plan("9999999999999999"), org.Id, CancellationToken.None);
            Assert.Equal((409, "Invalid card type! Please provide a valid card number."), (unknown.StatusCode, unknown.Title));
            // The year is eleven years ahead in two digits; for example, a year ending in 24 gives
            // "01/35", which is refused as an invalid date.
            var far = await repo.ChoosePlan(Plan(expiry: $"01/{DateTime.Now.Year - 2000 + 11}"), org.Id, CancellationToken.None);
            Assert.Equal((409, "Invalid date format."), (far.StatusCode, far.Title));
            // ApproveCharges is off here, so the fake declines the charge and ChoosePlan answers
            // 404.
            var declined = await repo.ChoosePlan(Plan(), org.Id, CancellationToken.None);
            Assert.Equal((404, "Error while processing payment."), (declined.StatusCode, declined.Title));

            // Exactly one charge exists for this e-mail, so the two earlier attempts never reached
            // Stripe.
            Assert.Equal("failed", _host.Stripe.Charges.Single(c => c.ReceiptEmail == org.Email).Status);
            Assert.False(await _host.Db().Payments.AnyAsync(p => p.UserId == org.Id));
            Assert.False(await _host.Db().BillingInfos.AnyAsync(b => b.UserId == org.Id));
            // With no payment, ActivePlanId is an empty string rather than null.
            Assert.Equal("", (string)TestHost.Json((await repo.ViewAllPackages(org.Id)).Data)["ActivePlanId"]!);
            _host.SignIn(org);
            // History and active billing both answer 404 when the organisation has no payment.
            Assert.Equal(404, (await repo.BillingHistory(0, 10)).StatusCode);
            Assert.Equal(404, (await repo.ActiveBilling()).StatusCode);
        }
    }
}

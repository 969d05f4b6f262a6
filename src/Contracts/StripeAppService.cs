using DataLayer.Models.Stripe;
using Microsoft.Extensions.Configuration;
using Serilog;
using Stripe;

namespace DataLayer.Contracts
{
    /// <summary>
    /// Stripe through Stripe.net, with the secret key and API base URL of the "Stripe" settings.
    /// A failed call gives an empty id, which BillingRepository reads as a failed payment.
    /// </summary>
    public class StripeAppService : IStripeAppService
    {
        private readonly StripeClient _client;

        public StripeAppService(IConfiguration config)
        {
            _client = new StripeClient(config["Stripe:SecretKey"], apiBase: config["Stripe:ApiBase"]);
        }

        public async Task<StripeCustomer> AddStripeCustomerAsync(AddStripeCustomer customer, CancellationToken ct)
        {
            try
            {
                var card = customer.CreditCard;
                var token = await new TokenService(_client).CreateAsync(new TokenCreateOptions
                {
                    Card = new TokenCardOptions
                    {
                        Name = card.Name,
                        Number = card.CardNumber,
                        ExpYear = card.ExpirationYear,
                        ExpMonth = card.ExpirationMonth,
                        Cvc = card.Cvc
                    }
                }, null, ct);
                var created = await new CustomerService(_client).CreateAsync(new CustomerCreateOptions
                {
                    Email = customer.Email,
                    Name = customer.Name,
                    Source = token.Id
                }, null, ct);
                return new StripeCustomer { CustomerId = created.Id };
            }
            catch (StripeException ex)
            {
                Log.Error("Stripe customer not created: " + ex.Message);
                return new StripeCustomer();
            }
        }

        public async Task<StripePayment> AddStripePaymentAsync(AddStripePayment payment, CancellationToken ct)
        {
            try
            {
                var charge = await new ChargeService(_client).CreateAsync(new ChargeCreateOptions
                {
                    Amount = payment.Amount,
                    Currency = payment.Currency,
                    Customer = payment.CustomerId,
                    ReceiptEmail = payment.ReceiptEmail,
                    Description = payment.Description
                }, null, ct);
                return new StripePayment { PaymentId = charge.Id };
            }
            catch (StripeException ex)
            {
                Log.Error("Stripe charge declined: " + ex.Message);
                return new StripePayment();
            }
        }
    }
}

/*
 * Creates a Stripe customer from a card, then charges that customer. Every call first builds a
 * fresh StripeClient from the saved settings. Adding a customer turns the card into a token and
 * creates the customer with the token id as its source. A charge then needs the CustomerId that
 * step returned. Only a StripeException is caught and logged; any other exception reaches the
 * caller.
 */
using DataLayer.Models;
using DataLayer.Models.Stripe;
using DataLayer.Repository.AdminRepo.AdminStripeRepo;
using Microsoft.Extensions.Configuration;
using Serilog;
using Stripe;

namespace DataLayer.Contracts
{
    /// <summary>
    /// Stripe through Stripe.net, with the secret key that the admin saved (read at each call) and
    /// the API base URL of the "Stripe:ApiBase" setting. A failed call, a missing key included,
    /// gives an empty id, which BillingRepository reads as a failed payment.
    /// </summary>
    public class StripeAppService : IStripeAppService
    {
        private readonly IAdminStripeRepository _settings;
        private readonly string? _apiBase;

        public StripeAppService(IConfiguration config, IAdminStripeRepository settings)
        {
            _settings = settings;
            _apiBase = config["Stripe:ApiBase"];
        }

        /// <summary>
        /// The settings are read on every call, so a key the admin saves takes effect on the next
        /// call without a restart. When the settings' Data is not a PaymentSetting, the "as" cast
        /// passes a null key.
        /// </summary>
        private async Task<StripeClient> Client() =>
            new StripeClient(((await _settings.GetSettings()).Data as PaymentSetting)?.SecretKey, apiBase: _apiBase);

        public async Task<StripeCustomer> AddStripeCustomerAsync(AddStripeCustomer customer, CancellationToken ct)
        {
            try
            {
                var client = await Client();
                var card = customer.CreditCard;
                // The card is tokenised first. The customer below gets only the token id as its
                // Source, so the raw card fields go to TokenService and never to CustomerService.
                var token = await new TokenService(client).CreateAsync(new TokenCreateOptions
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
                var created = await new CustomerService(client).CreateAsync(new CustomerCreateOptions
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
                // CustomerId is left unset. A failure of either the token or the customer call
                // ends here with no customer id.
                return new StripeCustomer();
            }
        }

        public async Task<StripePayment> AddStripePaymentAsync(AddStripePayment payment, CancellationToken ct)
        {
            try
            {
                // Amount is passed through unchanged, and Stripe reads it in the currency's
                // smallest unit. A 10.50 USD plan must therefore arrive here as 1050, and the
                // caller does that conversion.
                var charge = await new ChargeService(await Client()).CreateAsync(new ChargeCreateOptions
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
                // PaymentId is left unset. The caller reads this as a declined payment.
                return new StripePayment();
            }
        }
    }
}

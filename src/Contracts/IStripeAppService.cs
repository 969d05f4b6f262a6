using DataLayer.Models.Stripe;

namespace DataLayer.Contracts
{
    public interface IStripeAppService
    {
        /// <summary>
        /// Creates a Stripe customer with the given card as its payment source.
        /// </summary>
        Task<StripeCustomer> AddStripeCustomerAsync(AddStripeCustomer customer, CancellationToken ct);

        /// <summary>
        /// Charges an existing Stripe customer.
        /// </summary>
        Task<StripePayment> AddStripePaymentAsync(AddStripePayment payment, CancellationToken ct);
    }
}

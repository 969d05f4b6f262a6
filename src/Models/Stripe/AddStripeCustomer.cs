/*
 * Groups the email, name and card used to create one Stripe customer.
 */
namespace DataLayer.Models.Stripe
{
    public record AddStripeCustomer(
        string Email,
        string Name,
        AddStripeCard CreditCard);
}

/*
 * Declares reading and saving the admin's Stripe settings.
 */
using DataLayer.Dtos.AdminDtos.AdminStripeDto;
using DataLayer.Utils;

namespace DataLayer.Repository.AdminRepo.AdminStripeRepo
{
    public interface IAdminStripeRepository
    {
        Task<ResponseType> GetSettings();

        /// <summary>
        /// One call creates the settings or updates them.
        /// </summary>
        Task<ResponseType> CreateOrUpdateSettings(StripeSettingsDto stripeSettingsDto);
    }
}

using DataLayer.Dtos.BillingDtos;
using DataLayer.Utils;

namespace DataLayer.Repository.BillingRepo
{
    public interface IBillingRepository
    {
        /// <summary>
        /// Monthly and yearly packages, and the id of the organization's package still running
        /// (empty when none).
        /// </summary>
        Task<ResponseType> ViewAllPackages(Guid userId);
        /// <summary>
        /// Charges the card through Stripe, then stores the payment and the billing info of the
        /// user's organization and e-mails a receipt.
        /// </summary>
        Task<ResponseType> ChoosePlan(SubscribePlanDto subscribePlanDto, Guid userId, CancellationToken cancellationToken);
        /// <summary>
        /// Payments of the current user's organization, newest first; pageNo is zero-based.
        /// </summary>
        Task<ResponseType> BillingHistory(int pageNo, int pageSize);
        Task<ResponseType> ActiveBilling();
    }
}

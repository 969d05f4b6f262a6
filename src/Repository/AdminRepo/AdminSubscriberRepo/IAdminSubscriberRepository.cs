using DataLayer.Dtos.AdminDtos.SubscriberDto;
using DataLayer.Utils;
using GarsaLia.Configurations;
using GarsaLia.Models;

namespace DataLayer.Repository.AdminRepo.AdminSubscriberRepo
{
    public interface IAdminSubscriberRepository
    {
        /// <summary>
        /// pageNo is zero-based; null or empty filters are ignored.
        /// </summary>
        Task<ResponseType> GetAllSubscribers(Guid userId, int pageNo, int pageSize, string? firstName, string? lastName, string? phone, string? email, UserStatuses? status);

        Task<User?> GetUserAsync(Guid userId);

        Task CreateDefaultPlaceHoldersForUser(Guid userId);

        Task<ResponseType> DeleteSubscriber(Guid subscriberId);

        Task<ResponseType> AddSubscriber(AddSubscriberDto addSubscriberDto);

        Task<ResponseType> UpdateSubscriberStatus(UserStatuses userStatus, Guid userId);

        /// <summary>
        /// type is "expire", "extend" or "decrease"; days is added to the end date as passed.
        /// </summary>
        Task<ResponseType> UpdateSubscriberPackage(string type, int days, Guid userId);

        Task<ResponseType> UpdateSubscriberProfile(UpdateSubscriberDto updateSubscriberDto, Guid userId);
    }
}

using DataLayer.Dtos.PlaceHolderDto;
using DataLayer.Utils;

namespace DataLayer.Repository.PlaceHolderRepo
{
    public interface IPlaceHolderRepository
    {
        /// <summary>
        /// The placeholder is created by createPlaceHolderDto.UserId and belongs to that user's
        /// agency (the parent account, or the user when it has none).
        /// </summary>
        Task<ResponseType> CreatePlaceHolder(CreatePlaceHolderDto createPlaceHolderDto);

        Task<GarsaLia.Models.User> GetUserAsync(Guid userId);

        /// <summary>
        /// Default placeholders are refused with 409.
        /// </summary>
        Task<ResponseType> DeletePlaceHolderById(Guid placeholderId);

        /// <summary>
        /// Default placeholders are refused with 403.
        /// </summary>
        Task<ResponseType> UpdatePlaceHolderById(UpdatePlaceHolderDto updatePlaceHolderDto);

        /// <summary>
        /// The agency's placeholders, newest first; pageNo counts from 0.
        /// </summary>
        Task<ResponseType> GetAllPlaceHolders(Guid userId, int pageNo, int pageSize, string? placeholderName);

        Task<ResponseType> GetPlaceHolder(Guid userId, Guid placeholderId);
    }
}

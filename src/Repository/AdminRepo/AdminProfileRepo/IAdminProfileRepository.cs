/*
 * Declares the admin profile operations: loading a user, updating the profile, two-factor OTP
 * generation and verification, profile setup and password change.
 */
using DataLayer.Dtos.ProfileDto.ViewSetNewProfile;
using DataLayer.Dtos.UserDto;
using DataLayer.Utils;
using GarsaLia.Models;

namespace DataLayer.Repository.AdminRepo.AdminProfileRepo
{
    public interface IAdminProfileRepository
    {
        /// <summary>
        /// Gives the entity itself, or null when no user matches.
        /// </summary>
        Task<User?> GetUserAsync(Guid userId);
        /// <summary>
        /// Returns the user inside the shared ResponseType wrapper.
        /// </summary>
        Task<ResponseType> GetUser(Guid userId);
        Task<ResponseType> UpdateProfile(UpdateUserDto updateUserDto, Guid userId);
        /// <summary>
        /// type is "email" or "phone" (any case); only "email" sends a message.
        /// </summary>
        Task<ResponseType> GenerateTwoFactorOtp(Guid userId, int otpCode, string type);
        Task<ResponseType> VerifyTwoFactorOtp(Guid userId, int otpCode, string type);
        Task<ResponseType> SetNewProfile(Guid userId);
        /// <summary>
        /// Overload that takes the profile data to store.
        /// </summary>
        Task<ResponseType> SetNewProfile(SetNewProfileDto setNewProfileDto, Guid userId);
        Task<ResponseType> ChangePassword(User user);
    }
}

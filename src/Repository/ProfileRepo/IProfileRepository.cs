using DataLayer.Dtos.ProfileDto.ViewSetNewProfile;
using DataLayer.Dtos.UserDto;
using DataLayer.Utils;
using GarsaLia.Models;

namespace DataLayer.Repository.ProfileRepo
{
    public interface IProfileRepository
    {
        Task<ResponseType> UpdateProfile(UpdateUserDto updateUserDto, Guid userId);
        Task<ResponseType> GetUser(Guid userId);
        Task<User?> GetUserAsync(Guid userId);
        /// <summary>
        /// Saves the given (tracked or detached) user as it is; the caller sets the new password.
        /// </summary>
        Task<ResponseType> ChangePassword(User user);
        Task<ResponseType> GenerateTwoFactorEmailOtp(Guid userId, int otpCode);
        Task<ResponseType> VerifyTwoFactorEmailOtp(Guid userId, int otpCode);
        Task<ResponseType> DisableTwoFactorEmailOtp(Guid userId, int otpCode);
        Task<ResponseType> ConfirmDisableTwoFactorEmailOtp(Guid userId, int otp);
        Task<ResponseType> GenerateTwoFactorPhoneOtp(Guid userId, int otpCode);
        Task<ResponseType> VerifyTwoFactorPhoneOtp(Guid userId, int otpCode);
        /// <summary>
        /// Activates an invited (Pending) user with the given password.
        /// </summary>
        Task<ResponseType> SetNewProfile(SetNewProfileDto setNewProfileDto, Guid userId);
        /// <summary>
        /// What an invited (Pending) user sees before setting a password.
        /// </summary>
        Task<ResponseType> SetNewProfile(Guid userId);
    }
}

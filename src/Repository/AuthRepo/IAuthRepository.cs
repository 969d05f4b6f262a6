using DataLayer.Dtos.UserDto;
using DataLayer.Utils;
using GarsaLia.Models;

namespace DataLayer.Repository.AuthRepo
{
    public interface IAuthRepository
    {
        Task<ResponseType> ResendEmail(ResendEmailDto resendEmailDto);
        /// <summary>
        /// The user arrives ready to store (password already encrypted); the organization account
        /// kind and two default placeholders are added here.
        /// </summary>
        Task<ResponseType> RegisterUser(User user);
        Task CreateDefaultPlaceHoldersForUser(Guid userId);
        Task<ResponseType> Login(LoginUserDto loginUserDto);
        Task<ResponseType> GenerateOtp(User user, int otpCode);
        Task<ResponseType> validateOtp(User user, string otpCode);
        Task<ResponseType> ResetPassword(string email, int otpCode);
        Task<ResponseType> VerifyResetPasswordOtp(ResetPasswordDto resetPasswordDto);
        string GetEmailTemplate(string filePath);
        Task<ResponseType> VerifyAccount(Guid userId);
        Task<ResponseType> Me(Guid userId);
    }
}

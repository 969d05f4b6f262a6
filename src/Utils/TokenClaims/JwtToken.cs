/*
 * Issues a day-long token for a user and, on later requests, turns its Id claim back into a Guid.
 * The two methods share nothing but the UserIdClaim constant, so a token is only readable while
 * both use the same name.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using GarsaLia.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;

namespace DataLayer.Utils.TokenClaims
{
    /// <summary>
    /// Signs tokens with the HMAC key, issuer and audience of the "Jwt" settings; the user id
    /// travels in the "Id" claim, which the web layer's JWT middleware puts on HttpContext.User.
    /// </summary>
    public class JwtToken : IJwtToken
    {
        /// <summary>
        /// Renaming this breaks tokens already issued, because ExtractUserId would find no such
        /// claim in them and return Guid.Empty.
        /// </summary>
        public const string UserIdClaim = "Id";
        private readonly IConfiguration _config;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public JwtToken(IConfiguration config, IHttpContextAccessor httpContextAccessor)
        {
            _config = config;
            _httpContextAccessor = httpContextAccessor;
        }

        public string GenerateToken(User user)
        {
            // The ! only silences the null warning; a missing Jwt:Key makes GetBytes throw
            // ArgumentNullException.
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_config["Jwt:Key"]!));
            // A token issued at 10:00 UTC expires at 10:00 UTC a day later, and a user with no
            // Email gets an empty email claim.
            var token = new JwtSecurityToken(
                issuer: _config["Jwt:Issuer"],
                audience: _config["Jwt:Audience"],
                claims: new[] { new Claim(UserIdClaim, user.Id.ToString()), new Claim(ClaimTypes.Email, user.Email ?? string.Empty) },
                expires: DateTime.UtcNow.AddDays(1),
                signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        public Guid ExtractUserId()
        {
            var id = _httpContextAccessor.HttpContext?.User.FindFirst(UserIdClaim)?.Value;
            // No request, no Id claim, or a value that is not a GUID all yield Guid.Empty instead
            // of an exception.
            return Guid.TryParse(id, out var userId) ? userId : Guid.Empty;
        }
    }
}

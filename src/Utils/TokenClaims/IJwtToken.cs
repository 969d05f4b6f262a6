/*
 * Contract for issuing a token for a User and reading a user id back without arguments.
 */
using GarsaLia.Models;

namespace DataLayer.Utils.TokenClaims
{
    public interface IJwtToken
    {
        Guid ExtractUserId();
        public string GenerateToken(User user);
    }
}

/*
 * Issues a user's token and reads the current request's user id.
 */
using EzPrms.Models;

namespace DataLayer.Utils.TokenClaims
{
    public interface IJwtToken
    {
        string GenerateToken(User user);
        Guid ExtractUserId();
    }
}

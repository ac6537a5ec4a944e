using System.Net;

namespace DataLayer.EmailTemplatesHTML
{
    public static class AccountEmails
    {
        // Sent on sign-up (and again on request): the account is verified with the user's id.
        public static string VerifyAccount(string firstName, Guid userId)
        {
            return $@"<html><body>
<h2>Welcome, {WebUtility.HtmlEncode(firstName)}</h2>
<p>Please verify your account to start using it.</p>
<p>Account id: <b>{userId}</b></p>
</body></html>";
        }

        // A one-time code for logging in, resetting the password or switching two-factor on or off.
        public static string OneTimeCode(string firstName, string purpose, int code, int minutes)
        {
            return $@"<html><body>
<h2>Hello {WebUtility.HtmlEncode(firstName)}</h2>
<p>{WebUtility.HtmlEncode(purpose)}</p>
<p>Your code: <b>{code}</b></p>
<p>It expires in {minutes} minutes and can be used once.</p>
</body></html>";
        }
    }
}

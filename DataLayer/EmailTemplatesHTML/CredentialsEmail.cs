using System.Net;
using System.Security.Cryptography;

namespace DataLayer.EmailTemplatesHTML
{
    // Sent to a staff member or a firm whose account someone else made: the sign-in email and
    // the generated password.
    public static class CredentialsEmail
    {
        public const string Subject = "Your account";

        // A random password with upper and lower case letters, digits and a sign.
        public static string GeneratePassword()
        {
            return RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ", 3)
                + RandomNumberGenerator.GetString("abcdefghijkmnopqrstuvwxyz", 4)
                + RandomNumberGenerator.GetString("23456789", 3)
                + RandomNumberGenerator.GetString("!@#$", 1);
        }

        public static string EmailTemplate(string firstName, string email, string password)
        {
            return $@"<html><body>
<h2>Welcome {WebUtility.HtmlEncode(firstName)}</h2>
<p>An account has been created for you.</p>
<p>Email: <b>{WebUtility.HtmlEncode(email)}</b></p>
<p>Password: <b>{WebUtility.HtmlEncode(password)}</b></p>
<p>Please change your password after you sign in.</p>
</body></html>";
        }
    }
}

/*
 * Sends one HTML email over SMTP with MailKit, reading sender, host, port and optional credentials
 * from the Smtp configuration section. Any failure, including missing or malformed settings, is
 * logged and returned as false instead of thrown, so callers must check the result.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MimeKit;

namespace DataLayer.EmailConfigurations
{
    public class EmailServices : IEmailServices
    {
        private readonly IConfiguration _config;
        private readonly ILogger<EmailServices> _logger;

        public EmailServices(IConfiguration config, ILogger<EmailServices> logger)
        {
            _config = config;
            _logger = logger;
        }

        public async Task<bool> SendEmailAsync(string to, string subject, string html)
        {
            try
            {
                var message = new MimeMessage();
                // A missing or malformed Smtp:From makes Parse throw, which the catch turns into
                // false.
                message.From.Add(MailboxAddress.Parse(_config["Smtp:From"]));
                message.To.Add(MailboxAddress.Parse(to));
                message.Subject = subject;
                message.Body = new TextPart("html") { Text = html };

                using var client = new SmtpClient();
                // int.Parse throws on a missing or non-numeric port. SecureSocketOptions.Auto lets
                // MailKit choose TLS from the port and the server's offer.
                await client.ConnectAsync(_config["Smtp:Host"], int.Parse(_config["Smtp:Port"]), SecureSocketOptions.Auto);
                // Authentication is skipped when no user is configured, for relays that accept
                // mail without it.
                if (!string.IsNullOrEmpty(_config["Smtp:User"]))
                {
                    await client.AuthenticateAsync(_config["Smtp:User"], _config["Smtp:Password"]);
                }
                await client.SendAsync(message);
                // Passing true sends QUIT so the server closes the session cleanly.
                await client.DisconnectAsync(true);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Email to {To} failed", to);
                return false;
            }
        }
    }
}

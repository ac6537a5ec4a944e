/*
 * Stores one-time codes on the user record and checks them. Send writes the code with an expiry
 * and delivers it by the chosen channels, and Accept takes it only while the expiry has not
 * passed. Each user holds one code at a time, so every Send replaces the previous code.
 */
using DataLayer.EmailConfigurations;
using DataLayer.EmailTemplatesHTML;
using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;

namespace DataLayer.Repository.AuthRepo
{
    // The one-time codes that the auth and profile repositories share: a code is stored on the
    // user with an expiry, sent by email or text message, and accepted once before it expires.
    internal class OneTimeCodes
    {
        public const int ExpiryMinutes = 10;

        private readonly PrmsDbContext _context;
        private readonly IEmailServices _emailServices;
        private readonly ISmsService _smsService;

        public OneTimeCodes(PrmsDbContext context, IEmailServices emailServices, ISmsService smsService)
        {
            _context = context;
            _emailServices = emailServices;
            _smsService = smsService;
        }

        public async Task<ResponseType> Send(User user, int otp, string purpose, bool byEmail, bool byPhone)
        {
            user.OtpCode = otp;
            user.OtpExpiry = DateTime.UtcNow.AddMinutes(ExpiryMinutes);
            // Saved before delivery, so a failed send still leaves a code in place that Accept
            // will take.
            await _context.SaveChangesAsync();

            // Starts true and is ANDed with each chosen channel, so one failing channel gives 500.
            // With no channel chosen it stays true and the reply is 200.
            bool sent = true;
            if (byEmail)
            {
                sent &= await _emailServices.SendEmailAsync(user.Email, purpose, AccountEmails.OneTimeCode(user.FirstName, purpose, otp, ExpiryMinutes));
            }
            if (byPhone)
            {
                sent &= await _smsService.SendSmsAsync(user.Phone, $"{purpose} Your code: {otp}. It expires in {ExpiryMinutes} minutes.");
            }
            if (!sent)
            {
                return new ResponseType { StatusCode = 500, Title = "Otp code could not be sent." };
            }
            return new ResponseType { StatusCode = 200, Title = "Otp code has been sent." };
        }

        public async Task<ResponseType> Accept(User user, int otp)
        {
            // The expiry check uses <, so a code stored at minute 0 is still accepted at minute 10
            // and rejected after it.
            if (user.OtpCode == null || user.OtpCode != otp || user.OtpExpiry == null || user.OtpExpiry < DateTime.UtcNow)
            {
                return new ResponseType { StatusCode = 403, Title = "Otp code is invalid or expired." };
            }
            // Clearing both fields makes a second Accept with the same code fail with 403.
            user.OtpCode = null;
            user.OtpExpiry = null;
            await _context.SaveChangesAsync();
            return new ResponseType { StatusCode = 200, Title = "Otp code verified." };
        }
    }
}

// Stand-in for a text-message gateway: none is named or reachable here, so each message is
// written to the log instead of being sent.
using DataLayer.Utils;
using Microsoft.Extensions.Logging;

namespace Stubs.Sms
{
    public class LogSmsService : ISmsService
    {
        private readonly ILogger<LogSmsService> _logger;

        public LogSmsService(ILogger<LogSmsService> logger)
        {
            _logger = logger;
        }

        public Task<bool> SendSmsAsync(string phone, string text)
        {
            _logger.LogInformation("SMS to {Phone}: {Text}", phone, text);
            return Task.FromResult(true);
        }
    }
}

/*
 * Sends a text message to a phone, answering success.
 */
namespace DataLayer.Utils
{
    public interface ISmsService
    {
        Task<bool> SendSmsAsync(string phone, string text);
    }
}

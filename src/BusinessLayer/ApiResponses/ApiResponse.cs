/*
 * Builds anonymous response bodies holding a message and a data payload.
 */
namespace BusinessLayer.ApiResponses
{
    public class ApiResponse
    {
        public object response(string message, object data)
        {
            return new
            {
                message,
                data
            };
        }
        /// <summary>
        /// Gives the same shape as response. The only difference is that data is declared nullable.
        /// </summary>
        public object errorResponse(string message, object? data)
        {
            return new
            {
                message,
                data
            };
        }
    }
}

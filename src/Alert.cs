/*
 * Holds one message text, sent as JSON in controller response notifications.
 */
namespace UMKBCoreAPI.Models.Api.Responses
{
    public class Alert
    {
        public string Message { get; set; }
    }
}

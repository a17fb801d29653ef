/*
 * Extends the shared API response with a connection type that defaults to 1.
 */
namespace TalviVex.Models.Misc
{
    public class WebSocketConnectionTypeResponse : ApiResponseBase
    {
        public int ConnectionType { get; set; } = 1;
    }
}

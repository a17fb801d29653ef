namespace TalviVex.Models
{
    /// <summary>
    /// Base for API answers. It converts to bool through the implicit operator, so a null response
    /// reads as false.
    /// </summary>
    public class ApiResponseBase
    {
        /// <summary>
        /// True if the request was processed successfully, otherwise false.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// The message associated with the request, whether it was successful, or not.
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Returns the success of the request.
        /// </summary>
        public static implicit operator bool(ApiResponseBase response) => response is not null && response.Success;

        /// <summary>
        /// Error code, if applicaple. Check the API documentation for possible error codes.
        /// </summary>
        public string ErrorCode { get; set; } = string.Empty;
    }
}

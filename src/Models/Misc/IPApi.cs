/*
 * Holds location and network details for a queried address. Every string defaults to empty, so a
 * field that is never set reads as "" rather than null.
 */
namespace TalviVex.Models.Misc
{
    public class IPApi
    {
        public string query { get; set; } = "";
        public string status { get; set; } = "";
        public string country { get; set; } = "";
        public string countryCode { get; set; } = "";
        public string region { get; set; } = "";
        public string regionName { get; set; } = "";
        public string city { get; set; } = "";
        public string zip { get; set; } = "";
        public double lat { get; set; }
        public double lon { get; set; }
        public string timezone { get; set; } = "";
        public string isp { get; set; } = "";
        public string org { get; set; } = "";
        /// <summary>
        /// The @ prefix lets the C# keyword as serve as a property name, and the property is still
        /// named as.
        /// </summary>
        public string @as { get; set; } = "";
    }
}

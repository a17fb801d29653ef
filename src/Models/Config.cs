namespace TalviVex.Models
{
    public class Config
    {
        /// <summary>
        /// Read from the app's configuration, section Config (for example Config__ServerUrl);
        /// these values are the defaults.
        /// </summary>
        public string ServerUrl { get; set; } = "https://api.cloud-service.example";
        public string DownloadServer { get; set; } = "https://cloud-service.example";
        public string FileStorageUrl { get; set; } = "https://file-storage.example";
        /// <summary>
        /// Follows DownloadServer, so pointing that elsewhere moves the manifest with it.
        /// </summary>
        public string UpdateManifestUrl => DownloadServer + "/files/CleanRead/connect/manifest.json";
        /// <summary>
        /// The host /status pings to tell whether this machine reaches the internet.
        /// </summary>
        public string InternetCheckHost { get; set; } = "8.8.8.8";
        private string anonymousFile = "https://assets.example/images/no-image.png";
    }
}

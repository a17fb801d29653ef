namespace TalviVex.Models
{
    public class Config
    {
        /// <summary>
        /// The URLs are fixed in code and are not read from any settings file.
        /// </summary>
        public string ServerUrl => "https://api.cloud-service.example";
        public string DownloadServer => "https://cloud-service.example";
        public string FileStorageUrl => "https://file-storage.example";
        /// <summary>
        /// With DownloadServer fixed, this always resolves to the same manifest path.
        /// </summary>
        public string UpdateManifestUrl => DownloadServer + "/files/CleanRead/connect/manifest.json";
        private string anonymousFile = "https://assets.example/images/no-image.png";
    }
}

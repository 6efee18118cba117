namespace CryptoStopperUpdateService.Models
{
    /// <summary>
    /// The newest package that the portal offers.
    /// </summary>
    public class PackageModel
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
    }
}

namespace CryptoStopperUpdateService.Models
{
    /// <summary>
    /// The body of the portal's check-update request.
    /// </summary>
    public class UpdateRequestBodyModel
    {
        public string CurrentVersion { get; set; }
        public string DeviceUid { get; set; }
    }
}

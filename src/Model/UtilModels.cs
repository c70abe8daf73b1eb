/*
 * The device initialization exchange: the request sends type, model and serial number, and the
 * response returns a device id, PEM key material and an endpoint address.
 */
namespace Brimerel.Sysadex.Device.Sdk.Model
{
    /// <summary>
    /// Request model for initializeDevice
    /// </summary>
    [DefinedByPlatform]
    public class InitializeDeviceRequest
    {
        public string type { get; set; }
        public string model { get; set; }
        public string serialNumber { get; set; }
    }

    /// <summary>
    /// Response model for initializeDevice
    /// </summary>
    [DefinedByPlatform]
    public class InitializeDeviceResponse : IIotCertificate
    {
        public string deviceId { get; set; }
        /// <summary>
        /// Together with privateKey and publicKey this satisfies IIotCertificate, so
        /// CertificateHelper.SaveAsPem can store all three as files.
        /// </summary>
        public string certificate { get; set; }
        public string privateKey { get; set; }
        public string publicKey { get; set; }
        public string endpointAddress { get; set; }
    }
}

/*
 * Defines the envelope that each device call returns, holding a status, a message, an HTTP-style
 * code and a typed payload. It also defines the fields of a certificate and an acknowledgement.
 */
using Newtonsoft.Json;

namespace Brimerel.Sysadex.Device.Sdk.Model
{
    /// <summary>
    /// IOT Message Response payload formats. 
    /// </summary>

    public enum IotMsgStatus
    {
        Nominal, Success, Error
    };

    public partial class IotMessageResponse<T>
    {
        /// <summary>
        /// Until set, status reads Nominal and httpStatusCode reads 200.
        /// </summary>
        public IotMsgStatus status { get; set; } = IotMsgStatus.Nominal;
        public string message { get; set; }
        public int httpStatusCode { get; set; } = 200;
        public T payload { get; set; }
    }

    public interface IIotCertificate
    {
        string certificate { get; set; }
        string privateKey { get; set; }
        string publicKey { get; set; }
    }

    public partial class IotMessageAcknowledge
    {
        public string Acknowledge { get; set; }
    }
}

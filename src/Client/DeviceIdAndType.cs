using Brimerel.Sysadex.Device.Sdk.Model;

namespace Brimerel.Sysadex.Device.Sdk.Client
{
    /// <summary>
    ///  Used in DeviceTypes to uniquely identify the device based on its actual internal device name
    /// </summary>
    public class DeviceIdAndType
    {

        /// <summary>
        /// Identifies the device together with DeviceType; neither is validated here.
        /// </summary>
        public string DeviceId { get; set; }

        public string DeviceType { get; set; }
    }

    /// <summary>
    ///  Constants for general device types supported
    /// </summary>
    public static class DeviceTypes
    {
        /// <summary>
        /// Static field rather than a constant, so it can be reassigned at runtime.
        /// </summary>
        public static string LsmsMassSpec = "LsmsMassSpec";
    }
}

/*
 * Three strings holding a new PIN, a password and a request id, with no checks on any of them.
 */
namespace Brimerel.Sysadex.Device.Sdk.Model
{
    public class UpdateDevicePin
    {
        public string newPin { get; set; }
        public string password { get; set; }
        public string requestId { get; set; }
    }
}

/*
 * An empty class with no fields, properties or methods of its own.
 */
namespace Brimerel.Sysadex.Device.Sdk.Model
{
    public class NullResponse
    {
    }


}

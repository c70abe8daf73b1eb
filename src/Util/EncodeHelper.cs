/*
 * UTF-8 conversions between strings and bytes, with JSON variants routed through
 * JsonSerializeUtil's camelCase, string-enum settings.
 */
using System.Text;
using Newtonsoft.Json;

namespace Brimerel.Sysadex.Device.Sdk.Util
{
    public class EncodeHelper
    {
        public static string Decode(byte[] messageBytes) => Encoding.UTF8.GetString(messageBytes);
        public static T DecodeJson<T>(byte[] messageBytes) => JsonSerializeUtil.Deserialize<T>(Decode(messageBytes));

        public static byte[] Encode(string message)
        {
            return Encoding.UTF8.GetBytes(message);
        }

        public static byte[] EncodeJsonObject(object obj)
        {
            // A null object yields a null array rather than the bytes of the JSON text null.
            if (obj == null)
                return null;
            return Encoding.UTF8.GetBytes(JsonSerializeUtil.Serialize(obj));
        }
    }
}

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Brimerel.Sysadex.Device.Sdk.Util
{
    /// <summary>
    /// One shared setting set is used for every message, so property names go out in camelCase and
    /// enums as their names. For example, a Status of Success becomes "status":"Success".
    /// </summary>
    public static class JsonSerializeUtil
    {
        private static JsonSerializerSettings _settings;

        public static T Deserialize<T>(string str) => JsonConvert.DeserializeObject<T>(str, GetSettings());

        public static string Serialize(object obj) => JsonConvert.SerializeObject(obj, GetSettings());

        private static JsonSerializerSettings GetSettings()
        {
            // Lazy init is not locked; two threads may each build settings, which are equivalent,
            // so either result works. Settings are published only once complete.
            if (_settings == null)
            {
                var settings = new JsonSerializerSettings();
                settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
                settings.Converters.Add(new StringEnumConverter());
                _settings = settings;
            }

            return _settings;
        }
    }
}

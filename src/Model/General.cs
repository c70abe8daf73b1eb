/*
 * Response wrappers holding a status code, reason phrase, body text and request URL, with a
 * generic subclass that adds a typed entity, plus a marker attribute.
 */
namespace Brimerel.Sysadex.Device.Sdk.Model
{
    public class SdkResponse
    {
        public int Status { get; set; }
        /// <summary>
        /// True only for 200 through 299 inclusive, so the default Status of 0 and a 304 both count
        /// as failure.
        /// </summary>
        public bool IsSuccess => Status >= 200 && Status <= 299;
        public string ReasonPhrase { get; set; }
        public string BodyContent { get; set; }
        public string RequestUrl { get; set; }
    }

    public class SdkResponse<T> : SdkResponse
    {
        public T Entity { get; set; }
    }

    public class DefinedByPlatform : System.Attribute
    {
        /// <summary>
        /// The description argument is accepted but never stored, so the attribute only marks a
        /// type.
        /// </summary>
        public DefinedByPlatform(string description = null)
        {
        }
    }
}

/*
 * Message envelopes for topic-based exchange: a request with an untyped body and request and
 * response topics, a response with a string body, status and error detail, and a generic response
 * that adds a typed entity and the originating request.
 */
namespace Brimerel.Sysadex.Device.Sdk.Model
{
    public class IotRequestMessage
    {
        public object Body { get; set; }

        public string RequestTopic { get; set; }

        public string ResponseTopic { get; set; }
    }

    public class IotMessageResponse
    {
        public string Body { get; set; }

        public string ResponseTopic { get; set; }

        public IotMsgStatus Status { get; set; }

        public IotErrorMessage ErrorMessage { get; set; }
    }

    public class IotErrorMessage
    {
        public string errorCode { get; set; }

        public string errorMessage { get; set; }
    }

    public partial class IotMessageResponse<T> : IotMessageResponse
    {
        public T Entity { get; set; }

        public IotRequestMessage RequestMessage { get; set; }
    }
}

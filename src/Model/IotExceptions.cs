/*
 * Defines an exception hierarchy in which IotException only forwards the message and inner
 * exception to Exception, while two subclasses attach context. IotCommandException carries an
 * IotErrorMessage, either built from the message or taken as given. IotRemoteCommandException
 * carries a key and an execution id, stored exactly as passed with no checks.
 */
using System;

namespace Brimerel.Sysadex.Device.Sdk.Model
{
    [Serializable]
    public class IotCommandException : IotException
    {
        /// <summary>
        /// Each public constructor sets this, but the IotErrorMessage constructor stores its
        /// argument as is, so passing null leaves this null.
        /// </summary>
        public IotErrorMessage ErrorMessage { get; }

        /// <summary>
        /// Leaves errorCode and errorMessage both null, though ErrorMessage itself is non-null.
        /// </summary>
        public IotCommandException()
        {
            ErrorMessage = new IotErrorMessage();
        }

        public IotCommandException(string message)
            : base(message)
        {
            ErrorMessage = new IotErrorMessage() { errorMessage = message };
        }

        public IotCommandException(string message, Exception inner)
            : base(message, inner)
        {
            ErrorMessage = new IotErrorMessage() { errorMessage = message };
        }

        /// <summary>
        /// Chains to the string constructor so Message comes from error.errorMessage, then replaces
        /// the freshly built IotErrorMessage with the caller's own object, which keeps its
        /// errorCode. With error null, Message falls back to the base default text and ErrorMessage
        /// ends up null.
        /// </summary>
        public IotCommandException(IotErrorMessage error)
            : this(error?.errorMessage)
        {
            ErrorMessage = error;
        }

        protected IotCommandException(string message, System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class IotException : Exception
    {
        public IotException()
        {

        }

        public IotException(string message)
            : base(message)
        {

        }

        public IotException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected IotException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class IotRemoteCommandException : IotException
    {
        public string Key { get; }

        public string ExecutionId { get; }

        /// <summary>
        /// Message is the base default Exception text here, and Key and ExecutionId may be null.
        /// </summary>
        public IotRemoteCommandException(string key, string executionId)
        {
            Key = key;
            ExecutionId = executionId;
        }

        public IotRemoteCommandException(string key, string executionId, string message)
            : base(message)
        {
            Key = key;
            ExecutionId = executionId;
        }

        public IotRemoteCommandException(string key, string executionId, string message,
            Exception inner)
            : base(message, inner)
        {
            Key = key;
            ExecutionId = executionId;
        }

        protected IotRemoteCommandException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}

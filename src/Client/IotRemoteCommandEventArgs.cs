using System;
using System.Collections.Generic;

namespace Brimerel.Sysadex.Device.Sdk.Client
{
    /// <summary>
    /// Base arguments for every remote command; the subclasses add fields for specific commands.
    /// </summary>
    public class IotRemoteCommandEventArgs : EventArgs
    {
        public string ExecutionId { get; set; }
        /// <summary>
        /// Principal id of whoever issued the command.
        /// </summary>
        public string ExexcutorPrincipalId { get; set; }
        public DateTime Timestamp { get; set; }
        public string Key { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Raw command parameters as string pairs; typed values are exposed by the subclasses.
        /// </summary>
        public IDictionary<string, string> Parameters { get; set; }

        /// <summary>
        ///  Set to true if the command did not execute successfully and was caught by the command invoker
        /// </summary>
        public bool IsFail { get; set; }
    }
    /// <summary>
    /// Raised when a remote command removes a linked user.
    /// </summary>
    public class RemoteUnlinkUserEventArgs : IotRemoteCommandEventArgs
    {
        public string UnlinkedUserPrincipalId { get; set; }
    }

    public class RemoteRenameDeviceEventArgs : IotRemoteCommandEventArgs
    {
        /// <summary>
        /// Requested name for the device.
        /// </summary>
        public string NewDeviceName { get; set; }
    }

    /// <summary>
    /// Carries no fields beyond the base command data.
    /// </summary>
    public class RemoteDisconnectDeviceEventArgs : IotRemoteCommandEventArgs
    {

    }

    /// <summary>
    /// Also reused when a link arrives through the link user subscription; see
    /// CommandInvokedFromSubscribe.
    /// </summary>
    public class RemoteLinkUserEventArgs : IotRemoteCommandEventArgs
    {
        public string LinkedUserPrincipalId { get; set; }

        /// <summary>
        /// Role text is passed through as received.
        /// </summary>
        public string UserRole { get; set; }
        public string FamilyName { get; set; }
        public string FriendlyName { get; set; }

        ///<summary>
        /// When this is 'true' it means that the command that invoked the event is from the subscription to the link user endpoint. In that case you need to process and save the certs that are sent with the LinkCodeRequest, which is NOT needed when the command is sent from the link command endpoint.
        /// </summary>

        public bool CommandInvokedFromSubscribe { get; set; }
    }

    /// <summary>
    /// Carries both the target user and the role to assign.
    /// </summary>
    public class RemoteModifyUserRoleEventArgs : IotRemoteCommandEventArgs
    {
        public string UserPrincipalId { get; set; }
        public string NewRole { get; set; }
    }
}

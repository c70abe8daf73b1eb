using System;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Brimerel.Sysadex.Device.Sdk.Model
{
    /// <summary>
    /// version and timestamp go out with the state diff.
    /// </summary>
    public class ShadowRequest
    {
        public ShadowStateDiff state { get; set; }

        public int version { get; set; }

        public long timestamp { get; set; }
    }

    public class ShadowResponse
    {
        public ShadowStateDiff state { get; set; }

        /// <summary>
        ///   http://docs.aws.amazon.com/iot/latest/developerguide/device-shadow-example.html#update-shadow-pub-sub-console
        /// </summary>
        public JObject metadata { get; set; }
    }

    /// <summary>
    /// Any of the three sections may be null when absent from the message.
    /// </summary>
    public class ShadowStateDiff
    {
        public ShadowState desired { get; set; }

        public ShadowState reported { get; set; }

        public ShadowState delta { get; set; }
    }

    public class ShadowState
    {
        public string model { get; set; }

        public string serialNumber { get; set; }

        public string deviceType { get; set; }

        public string deviceId { get; set; }

        public DeviceParams deviceParams { get; set; }

        /// <summary>
        /// Keyed by user; each entry holds pin, role and linked flag.
        /// </summary>
        public Dictionary<string, ShadowLinkedUser> linkedUser { get; set; }

        public ShadowCommand command { get; set; }
    }

    public class DeviceParams
    {
        /// <summary>
        /// Values are untyped, so after deserialization nested objects arrive as JSON tokens.
        /// </summary>
        public Dictionary<string, object> deviceStatus { get; set; }
    }

    public class ShadowLinkedUser
    {
        /// <summary>
        /// Pin is an int, whereas UpdateDevicePin.newPin is a string.
        /// </summary>
        public int Pin { get; set; }

        public string role { get; set; }

        public bool linked { get; set; }
    }

    public class ShadowCommand
    {
        /// <summary>
        ///   The command unique id GUID format to ensure it's unique to allow the remote entity to send responses
        ///   back based on this Id, think updateAck tells the remote entity the command finished
        /// </summary>
        public string executionId { get; set; }

        /// <summary>
        /// The user that initiated the command
        /// </summary>
        public string principalId { get; set; }

        /// <summary>
        /// The command type e.g reboot
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// Any parameters that might be associateid with the command
        /// </summary>
        public Dictionary<string, string> parameters { get; set; }

        /// <summary>
        /// Command key to ensure the sdk user that recieved the command type to call a matching sdk implemntation
        /// </summary>
        public string key { get; set; }

        /// <summary>
        /// The time the command was issued
        /// </summary>
        public DateTime timestamp { get; set; }
    }

    /// <summary>
    /// Sent back for a ShadowCommand; result carries any output values.
    /// </summary>
    public class RemoteCommandAck
    {
        public string status { get; set; }

        public string failureReason { get; set; }

        public Dictionary<string, object> result { get; set; }
    }

    public class UpdateMetadataRequest
    {
        public Dictionary<string, string> metadata { get; set; }
    }

    public class UpdateDeviceStatusRequest
    {
        public string status
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Same purpose as UpdateDeviceStatusRequest, but status is a map of values instead of one
    /// string.
    /// </summary>
    public class UpdateDeviceStatusRequestV2
    {
        public Dictionary<string, object> status
        {
            get;
            set;
        }
    }

    public class LatestFirmwareInfoResponse
    {
        public string deviceType { get; set; }

        public string latestFirmwareVersion { get; set; }

        public string firmwareDownloadUrl { get; set; }

        public string checkSum { get; set; }

        /// <summary>
        /// availableDate is a long, unlike the string lastModified fields elsewhere.
        /// </summary>
        public long availableDate { get; set; }

        public string releaseNotesUrl { get; set; }
    }
}

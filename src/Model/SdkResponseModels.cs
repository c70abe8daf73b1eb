/*
 * Request and response shapes for linking users, link codes, role changes, renaming, reset, region
 * and device name. Several come in pairs: a class ending in SM and a DefinedByPlatform-marked
 * class with a different field set. For example, LinkUserRequestSM has no linkCode, and
 * ModifyUserRoleSM names its role NewRole instead of Role. LinkUserResponseCertificates implements
 * IIotCertificate, so CertificateHelper.SaveAsPem can write its key material to PEM files.
 */
using System.Collections.Generic;

namespace Brimerel.Sysadex.Device.Sdk.Model
{
    public class LinkUserRequestSM
    {
        /// <summary>
        /// There is no linkCode here; LinkUserRequest adds one alongside the same username,
        /// password and deviceName.
        /// </summary>
        public string username { get; set; }
        public string password { get; set; }
        public string deviceName { get; set; }
    }

    /// <summary>
    /// Response model for linkUser
    /// </summary>
    [DefinedByPlatform]
    public class LinkUserAuthToken
    {
        public string linkCode { get; set; }
        public string authToken { get; set; }
    }

    /// <summary>
    /// Request model for linkUser
    /// </summary>
    [DefinedByPlatform]
    public class LinkUserRequest
    {
        public string username { get; set; }
        public string password { get; set; }
        public string linkCode { get; set; }
        public string deviceName { get; set; }
    }

    /// <summary>
    /// Response model for linkUser
    /// </summary>
    [DefinedByPlatform]
    public class LinkUserResponse
    {
        public string userPin { get; set; }
        public long expiresIn { get; set; }
        /// <summary>
        /// Certificate material for the linked user, typed as an IIotCertificate that
        /// CertificateHelper.SaveAsPem accepts.
        /// </summary>
        public LinkUserResponseCertificates certificateMetadata { get; set; }
        public LinkUserResponseTopics topics { get; set; }
        public string familyName { get; set; }
        public string principalId { get; set; }
        public string userRole { get; set; }
        public string friendlyName { get; set; }
        public string linkCode { get; set; }
    }

    [DefinedByPlatform]
    public class LinkUserResponseTopics
    {
        public Dictionary<string, string> publishTopicDetails { get; set; }
        public Dictionary<string, string> subscribeTopicDetails { get; set; }
    }

    [DefinedByPlatform]
    public class LinkUserResponseCertificates : IIotCertificate
    {
        /// <summary>
        /// SaveAsPem writes privateKey, certificate and publicKey, turning each literal backslash-n
        /// pair into a line break; it does not write certificateId.
        /// </summary>
        public string privateKey { get; set; }
        public string certificateId { get; set; }
        public string certificate { get; set; }
        public string publicKey { get; set; }
    }

    /// <summary>
    /// Response model for linkCode
    /// </summary>
    [DefinedByPlatform]
    public class LinkCodeResponse
    {
        public long expiresIn { get; set; }
        public string linkCode { get; set; }
        public string qrCodeImageLink { get; set; }
    }

    public partial class IotMessageAcknowledge
    {
        /// <summary>
        /// status and failureReason are free strings; RemoteCommandAck has the same two plus a
        /// result map.
        /// </summary>
        public string status { get; set; }
        public string failureReason { get; set; }
    }

    public class ModifyUserRoleSM
    {
        /// <summary>
        /// Holds the target role as NewRole, whereas ModifyUserRoleRequest and
        /// ModifyUserRoleResponse call it Role; RequestedPrincipalId has no counterpart in the
        /// request.
        /// </summary>
        public string NewRole { get; set; }
        public string AffectedPrincipalId { get; set; }

        public string RequestId { get; set; }

        public string RequestedPrincipalId { get; set; }
    }
    /// <summary>
    /// Request model for modify user roles
    /// </summary>
    [DefinedByPlatform]
    public class ModifyUserRoleRequest
    {
        public string Role { get; set; }
        public string AffectedPrincipalId { get; set; }

        public string RequestId { get; set; }
    }

    /// <summary>
    /// Response model for modify user roles
    /// </summary>
    [DefinedByPlatform]
    public class ModifyUserRoleResponse
    {
        public string Role { get; set; }
        public string AffectedPrincipalId { get; set; }
    }

    // Rename device (instrument.renameInstrument) SM > SDK

    public class RenameDeviceRequestSM
    {
        /// <summary>
        /// Carries principalId and newName, while RenameDeviceRequest carries only deviceName.
        /// </summary>
        public string principalId { get; set; }

        public string newName { get; set; }
    }

    // Rename device (instrument.renameInstrument) SDK > SM

    [DefinedByPlatform]
    public class RenameDeviceRequest
    {
        public string deviceName { get; set; }
    }

    // Rename device (instrument.renameInstrument) response SM > SDK

    [DefinedByPlatform]
    public class RenameDeviceResponse
    {
        /// <summary>
        /// Status is a string here, unlike the integer Status of SdkResponse.
        /// </summary>
        public string Status { get; set; }
    }

    [DefinedByPlatform]
    public class ResetInstrumentResponse
    {
        public string Status { get; set; }
    }


    public class SetRegionRequest
    {
        public string region { get; set; }
    }

    public class UpdateDeviceNameRequest
    {
        /// <summary>
        /// Has the same single deviceName field as RenameDeviceRequest, but without the
        /// DefinedByPlatform mark.
        /// </summary>
        public string deviceName { get; set; }
    }
}

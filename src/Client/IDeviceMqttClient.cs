/*
 * Declares the contract a device uses to talk to Device Manager over MQTT. Inbound remote commands
 * arrive as events, each with its own argument type. Outbound calls are asynchronous requests that
 * return an IotMessageResponse wrapping a payload type specific to each call. Connect is
 * documented as creating and connecting the client. DisconnectClient and IsConnected cover the
 * rest of the connection lifecycle.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brimerel.Sysadex.Device.Sdk.Model;

namespace Brimerel.Sysadex.Device.Sdk.Client
{
    /// <summary>
    /// An interface for the methods used to communicate with Device Manager via MQTT
    /// 
    /// </summary>
    public interface IDeviceMqttClient
    {
        /// <summary>
        /// The args carry an ExecutionId, which matches the commandExecutionId parameter that
        /// AcknowledgeRemoteCommand takes.
        /// </summary>
        event EventHandler<IotRemoteCommandEventArgs> RemoteCommandEvent;
        event EventHandler<RemoteUnlinkUserEventArgs> RemoteUnlinkUserEvent;
        event EventHandler<RemoteRenameDeviceEventArgs> RemoteRenameDeviceEvent;
        event EventHandler<RemoteDisconnectDeviceEventArgs> RemoteDisconnectDeviceEvent;
        event EventHandler<RemoteLinkUserEventArgs> RemoteLinkUserEvent;
        event EventHandler<RemoteModifyUserRoleEventArgs> RemoteModifyUserRoleEvent;
        /// <summary>
        /// The event argument is the Exception itself rather than an EventArgs subclass.
        /// </summary>
        event EventHandler<Exception> IotError;
        Task<IotMessageResponse<LinkCodeResponse>> GenerateQrLinkCode();
        /// <summary>
        /// Takes the whole response from GenerateQrLinkCode as its input, so it can only follow
        /// that call.
        /// </summary>
        Task<IotMessageResponse<NullResponse>> SubscribeToLinkUserResponse(IotMessageResponse<LinkCodeResponse> linkCodeResponse);

        ///<summary>
        /// Create the MQTT client and connect the client to AWS
        /// </summary>
        void Connect();
        void DisconnectClient();

        /// <summary>
        /// Unlike the request methods, the subscribe calls are synchronous and report their outcome
        /// as a bool rather than an IotMessageResponse.
        /// </summary>
        bool SubscribeToOfflineComands();

        bool IsConnected { get; }

        Task<IotMessageResponse<ResetInstrumentResponse>> ResetDevice(string adminPrincipalId);

        Task<IotMessageResponse<RenameDeviceResponse>> RenameDevice(RenameDeviceRequestSM renameDeviceRequest);

        Task<IotMessageResponse<ModifyUserRoleResponse>> ModifyUserRole(ModifyUserRoleSM modifyUserRoleRequest);
        Task<IotMessageResponse<NullResponse>> Ping();

        Task<IotMessageResponse<LinkUserResponse>> LinkUser(LinkUserRequestSM linkUserRequest);
        
        /// <summary>
        /// Takes the same request type and returns the same response type as LinkUser.
        /// </summary>
        Task<IotMessageResponse<LinkUserResponse>> LinkUserAndSaveCert(LinkUserRequestSM addLinkedUser);
        Task<IotMessageResponse<NullResponse>> UnlinkUser(string principalId);

        Task<IotMessageResponse<NullResponse>> UpdateDevicePin(string principalId, UpdateDevicePin updateDevicePin);

        Task<IotMessageResponse<UserStorageQuotaInfoResponse>> GetUserStorageQuota(string principalId);

        Task<IotMessageResponse<List<AssetResponse>>> GetAssetsV2(string principalId);

        /// <summary>
        /// Unlike GetAssetsV2, which takes only a principal id, this call is scoped to one folder
        /// and takes a paging request.
        /// </summary>
        Task<IotMessageResponse<List<AssetResponse>>> GetAssetsByFolderAssetId(string principalId, string folderAssetId, AssetRequestPaged assetRequestPaged);

        Task<IotMessageResponse<CreateFolderResponse>> CreateFolder(string principalId, CreateFolderRequest createFolderRequest);

        Task<IotMessageResponse<SecureDownloadUrlResponse>> GetSecureDownloadUrl(string principalId, string fileAssetId);
        Task<IotMessageResponse<SecureDownloadUrlResponse>> GetSecureUploadUrl(string principalId, FileUploadRequest fileUploadRequest);

        Task<IotMessageResponse<NullResponse>> UpdateMetadata(UpdateMetadataRequest updateMetadataRequest);

        /// <summary>
        /// Its payload is an IotMessageAcknowledge, whereas RenameDevice returns a
        /// RenameDeviceResponse.
        /// </summary>
        Task<IotMessageResponse<IotMessageAcknowledge>> UpdateDeviceName(string principalId, string deviceName);

        Task<IotMessageResponse<NullResponse>> UpdateDeviceStatus(UpdateDeviceStatusRequest status);
        /// <summary>
        /// Keeps the same call shape as UpdateDeviceStatus but takes the V2 request type.
        /// </summary>
        Task<IotMessageResponse<NullResponse>> UpdateDeviceStatusV2(UpdateDeviceStatusRequestV2 status);
        
        bool SubscribeToShadowUpdates();

        Task<IotMessageResponse<ShadowResponse>> GetShadow();

        Task<IotMessageResponse<NullResponse>> AcknowledgeRemoteCommand(RemoteCommandAck commandAck, string commandExecutionId);

        /// <summary>
        /// The payload is typed as object, so callers must cast it or inspect it themselves.
        /// </summary>
        Task<IotMessageResponse<object>> ClearCommand();
        
        Task<IotMessageResponse<LatestFirmwareInfoResponse>> GetLatestFirmwareInfo();

        /// <summary>
        /// Each dictionary is one record of named values, and the list lets several records go out
        /// in one call.
        /// </summary>
        Task<IotMessageResponse<NullResponse>> SendTelemetryData(List<Dictionary<string, object>> telemetryRecords);
        Task<IotMessageResponse<NullResponse>> SendEventData(EventData eventData);

        Task<IotMessageResponse<NullResponse>> SendToMetricManager(MetricManagerItem item);
    }

}

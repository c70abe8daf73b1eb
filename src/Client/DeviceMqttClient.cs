/*
 * Lets a device exchange request and reply messages with a cloud service over MQTT topics, and
 * turns remote device-shadow commands into .NET events. Most calls go through Publish. It prefixes
 * the action with the device topic, subscribes to the reply topic, publishes the JSON body, and
 * then blocks a worker thread in WaitForResponse until ClientMsgReceived queues a message on that
 * topic. ClientMsgReceived handles the device client and every per-user client. It sets a status
 * from the raw body, passes shadow commands to OnShadowAcceptedResponseRaised, sends linked-user
 * reply topics to RaiseSignalREvent, and appends every other message to a response list guarded by
 * _lock. Linking a user runs in order: get a link code, send credentials or an auth token on that
 * code, then publish an acknowledgement on the code's topic. Certificates saved or deleted through
 * CertificateHelper decide which credentials later per-user clients use.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brimerel.Sysadex.Device.Sdk.Initialize;
using Brimerel.Sysadex.Device.Sdk.Model;
using Brimerel.Sysadex.Device.Sdk.Util;

namespace Brimerel.Sysadex.Device.Sdk.Client
{
    /// <summary>
    ///  Usage:
    ///     On device boot up, initialize the singleton like this,
    ///     DeviceMqttClient.InitializeInstance(simpleLogger, {deviceId, deviceType});
    ///     When a connect to cloud is needed, call
    ///     DeviceMqttClient.Instance.Connect();
    /// </summary>
    public class DeviceMqttClient : IDeviceMqttClient
    {
        #region Events
        /// <summary>
        /// Event raised on reception of a remote command subscribed.
        /// </summary>
        public event EventHandler<IotRemoteCommandEventArgs> RemoteCommandEvent;
        /// <summary>
        /// Event raised on reception of a remote unlink user.
        /// </summary>
        public event EventHandler<RemoteUnlinkUserEventArgs> RemoteUnlinkUserEvent;
        /// <summary>
        /// Event raised on reception of a remote device name change.
        /// </summary>
        public event EventHandler<RemoteRenameDeviceEventArgs> RemoteRenameDeviceEvent;
        /// <summary>
        /// Event raised on reception of a remote device disconnect.
        /// </summary>
        public event EventHandler<RemoteDisconnectDeviceEventArgs> RemoteDisconnectDeviceEvent;
        /// <summary>
        /// Event raised on reception of a remote link user.
        /// </summary>
        public event EventHandler<RemoteLinkUserEventArgs> RemoteLinkUserEvent;
        /// <summary>
        /// Event raised on reception of a remote modify User Role.
        /// </summary>
        public event EventHandler<RemoteModifyUserRoleEventArgs> RemoteModifyUserRoleEvent;
        /// <summary>
        /// Event raised on reception of an error message.
        /// </summary>
        public event EventHandler<Exception> IotError;
        #endregion

        /// <summary>
        /// The reply is awaited on the same topic the request is published to,
        /// "sysadex/&lt;type&gt;/&lt;id&gt;/ping", with a null body.
        /// </summary>
        public async Task<IotMessageResponse<NullResponse>> Ping()
        {
            var action = "ping";
            return await Publish<NullResponse>(action, action, null);
        }

        /// <summary>
        /// Each call makes a fresh GUID and appends it to the reply topic, so two role changes in
        /// flight wait on different topics. Publish turns timeouts into error responses, so the
        /// catch here only sees exceptions thrown outside the wait. An example is one thrown
        /// synchronously by Publish itself, or a null request.
        /// </summary>
        public async Task<IotMessageResponse<ModifyUserRoleResponse>> ModifyUserRole(ModifyUserRoleSM modifyUserRoleRequest)
        {
            IotMessageResponse<ModifyUserRoleResponse> modifyUserRoleResponse = new IotMessageResponse<ModifyUserRoleResponse>();
            try
            {
                var modifyUserRole = new ModifyUserRoleRequest
                {
                    Role = modifyUserRoleRequest.NewRole,
                    AffectedPrincipalId = modifyUserRoleRequest.AffectedPrincipalId,
                    RequestId = Guid.NewGuid().ToString()
                };
                var action = "user/" + modifyUserRoleRequest.RequestedPrincipalId + "/modifyuserrole";
                _simpleLogger.Verbose("New role requested by " + modifyUserRoleRequest.RequestedPrincipalId + ": '" + modifyUserRole.Role + "'");
                // The request topic is "user/<requester>/modifyuserrole". The reply topic is that
                // plus "/<RequestId>", both under the device topic and sent on the device client.
                modifyUserRoleResponse = await Publish<ModifyUserRoleResponse>(action, action + "/" + modifyUserRole.RequestId, modifyUserRole);
                // Success is judged by comparing the role returned by the cloud with the role that
                // was requested; an error reply has no entity.
                if (modifyUserRoleResponse.Entity?.Role == modifyUserRole.Role)
                {
                    _simpleLogger.Verbose("User role changed successfully for " + modifyUserRoleRequest.AffectedPrincipalId + " to: '" + modifyUserRole.Role + "'");
                }
                else
                {
                    _simpleLogger.Verbose("User role change failed for " + modifyUserRoleRequest.AffectedPrincipalId + " to: '" + modifyUserRole.Role + "'");
                }
                return modifyUserRoleResponse;
            }
            catch (Exception ex)
            {
                _simpleLogger.Verbose("Modify User Role error: '" + ex.Message + "'");
                modifyUserRoleResponse.ErrorMessage.errorMessage = ex.Message;
                modifyUserRoleResponse.Status = IotMsgStatus.Error;
                return modifyUserRoleResponse;
            }
        }
        /// <summary>
        /// The device client sends this request, not a per-user client, and the reply comes on
        /// "&lt;action&gt;/status". UpdateDeviceName uses the same request topic, but on the user's
        /// client.
        /// </summary>
        public async Task<IotMessageResponse<RenameDeviceResponse>> RenameDevice(RenameDeviceRequestSM renameDeviceRequest)
        {
            IotMessageResponse<RenameDeviceResponse> renameDeviceResponse = new IotMessageResponse<RenameDeviceResponse>();
            try
            {
                var renameDevice = new RenameDeviceRequest
                {
                    deviceName = renameDeviceRequest.newName,
                };
                var action = "user/" + renameDeviceRequest.principalId + "/updatedevicename";
                renameDeviceResponse = await Publish<RenameDeviceResponse>(action, action + "/status", renameDevice);
                return renameDeviceResponse;
            }
            catch (Exception ex)
            {
                _simpleLogger.Verbose("RenameDevice error: '" + ex.Message + "'");
                renameDeviceResponse.ErrorMessage.errorMessage = ex.Message;
                renameDeviceResponse.Status = IotMsgStatus.Error;
                return renameDeviceResponse;
            }
        }

        /// <summary>
        /// The request and reply topics differ here: "devicereset" out, "deviceresetstatus" back.
        /// </summary>
        public async Task<IotMessageResponse<ResetInstrumentResponse>> ResetDevice(string adminPrincipalId)
        {
            IotMessageResponse<ResetInstrumentResponse> resetDeviceResponse = new IotMessageResponse<ResetInstrumentResponse>();
            try
            {
                var requestTopicAction = "user/" + adminPrincipalId + "/devicereset";
                var responseTopicAction = "user/" + adminPrincipalId + "/deviceresetstatus";
                resetDeviceResponse = await Publish<ResetInstrumentResponse>(requestTopicAction, responseTopicAction, null);
                // Certificates are deleted whenever Publish returns. Publish returns an error
                // response instead of throwing on a timeout or an error reply, so this runs for
                // those outcomes too.
                _certificateHelper.DeleteCertsOnDeviceReset();
                return resetDeviceResponse;
            }
            catch (Exception ex)
            {
                _simpleLogger.Verbose("ResetDevice error: '" + ex.Message + "'");
                resetDeviceResponse.ErrorMessage.errorMessage = ex.Message;
                resetDeviceResponse.Status = IotMsgStatus.Error;
                return resetDeviceResponse;
            }
        }

        /// <summary>
        /// On failure the response is rebuilt with an empty LinkCodeResponse entity, so callers can
        /// read Entity.linkCode without meeting a null entity.
        /// </summary>
        public async Task<IotMessageResponse<LinkCodeResponse>> GenerateQrLinkCode()
        {
            var link = await GetLinkCode();
            if (link.Status == IotMsgStatus.Error)
            {
                link = new IotMessageResponse<LinkCodeResponse>
                {
                    Status = IotMsgStatus.Error,

                    ResponseTopic = link.ResponseTopic,
                    ErrorMessage = link.ErrorMessage,
                    Body = link.Body,
                    RequestMessage = link.RequestMessage,
                    Entity = new LinkCodeResponse()
                };
            }
            return link;
        }

        /// <summary>
        /// Nothing is published here. The reply topic for the code is registered as a linked-user
        /// topic, and the method returns an empty response at once. Any later reply on that topic
        /// is handled by RaiseSignalREvent, not by a waiter. Errors are reported only through
        /// IotError.
        /// </summary>
        public async Task<IotMessageResponse<NullResponse>> SubscribeToLinkUserResponse(IotMessageResponse<LinkCodeResponse> linkCodeResponse)
        {
            IotMessageResponse<NullResponse> nullResponse = new IotMessageResponse<NullResponse>();
            try
            {
                if (linkCodeResponse.Status != IotMsgStatus.Error)
                {
                    var requestTopicActionForLinkCode = "linkuser";
                    // The topic registered is the device topic plus "/linkuser/<linkCode>", the
                    // same reply topic LinkUserWithCode waits on.
                    SubscribeForResponse<LinkUserResponse>(requestTopicActionForLinkCode, requestTopicActionForLinkCode + "/" + linkCodeResponse.Entity.linkCode, null);                    
                }
                else
                {
                    string msg = $"errorMessage:{linkCodeResponse.ErrorMessage.errorMessage}, errorCode:{linkCodeResponse.ErrorMessage.errorCode}";
                    IotError?.Invoke(this, new IotCommandException(msg));
                }
            }
            catch (Exception exception)
            {
                IotError?.Invoke(this, new IotCommandException("Source: SYSADEX SDK " + exception.Message));
            }
            return nullResponse;
        }

        /// <summary>
        /// Gets a link code, links user, stores certificate metadata to disk.
        /// </summary>
        /// <param name="addLinkedUser">link user creds</param>
        /// <returns>message response with body and status</returns>
        public async Task<IotMessageResponse<LinkUserResponse>> LinkUserAndSaveCert(LinkUserRequestSM addLinkedUser)
        {
            // The certificate is stored under the name "user_<principalId>" only when the link did
            // not end in Error. The error path in LinkUser gives an empty entity, which this check
            // keeps from being used.
            var response = await LinkUser(addLinkedUser);
            if (response.Status != IotMsgStatus.Error)
            {
                //saving certificate to pem
                _certificateHelper.SaveAsPem(response.Entity.certificateMetadata, "user_" + response.Entity.principalId);
            }
            return response;
        }

        /// <summary>
        /// Links user and saves certificate metadata to disk.
        /// </summary>
        /// <param name="linkedUserRequest">link user creds</param>
        /// <returns>message response with body and status</returns>
        public async Task<IotMessageResponse<LinkUserResponse>> RemoteLinkUserAndSaveCert(LinkUserAuthToken linkedUserRequest)
        {
            // Saving the certificate happens inside RemoteLinkUserWithAuthCode, so this only
            // forwards the call.
            return await RemoteLinkUser(linkedUserRequest);
        }

        /// <summary>
        /// Remote Link User
        /// </summary>
        /// <param name="addLinkedUser">link user creds</param>
        /// <returns>message response with body and status</returns>
        public async Task<IotMessageResponse<LinkUserResponse>> RemoteLinkUser(LinkUserAuthToken addLinkedUser)
        {
            // Unlike Publish-based calls, failures here come back as exceptions. They include the
            // IotException from RemoteLinkUserWithAuthCode and the exception thrown below. They
            // propagate through the awaited Task.Run to the caller.
            IotMessageResponse<LinkUserResponse> remoteLinkUserResponse = new IotMessageResponse<LinkUserResponse>();

            await Task.Run(async () =>
            {
                var linkCode = await GetLinkCode();
                // The link code is written onto the caller's token object.
                // OnShadowAcceptedResponseRaised reads it back from there to send a negative
                // acknowledgement after a failure.
                addLinkedUser.linkCode = linkCode.Entity.linkCode;
                remoteLinkUserResponse = await RemoteLinkUserWithAuthCode(addLinkedUser);
                // The link code is copied onto the entity, so the response names the code it
                // answers.
                remoteLinkUserResponse.Entity.linkCode = linkCode.Entity?.linkCode;

                // RemoteLinkUserWithAuthCode has already thrown when no principal id came back.
                // This check therefore only separates replies that carry a principal id but are
                // marked Error.
                if (remoteLinkUserResponse.Status != IotMsgStatus.Error)
                {
                    await LinkUserAcknowledge(linkCode.Entity.linkCode);
                }
                else
                {
                    throw new Exception("Remote Link User Error");
                }
            });

            return remoteLinkUserResponse;
        }

        /// <summary>
        /// Publishes an "ERROR" status with the reason on "linkuser/&lt;code&gt;/acknowledge". The
        /// reply topic is null, so the returned task completes right after the publish, with no
        /// status set.
        /// </summary>
        private async Task<IotMessageResponse<NullResponse>> LinkUserNegativeAcknowledge(string linkCode, string failureReason = null)
        {
            var negativeAcknowledgeTopic = "linkuser/" + linkCode + "/acknowledge";
            var errRes = new IotMessageAcknowledge
            {
                status = "ERROR",
                failureReason = failureReason
            };
            return await Publish<NullResponse>(negativeAcknowledgeTopic, null, errRes);
        }

        /// <summary>
        /// Links a user
        /// </summary>
        /// <param name="addLinkedUser"></param>
        /// <returns></returns>
        public async Task<IotMessageResponse<LinkUserResponse>> LinkUser(LinkUserRequestSM addLinkedUser)
        {
            // The order matters: a link code is fetched first, credentials are sent on that code,
            // and only a successful link is acknowledged.
            var linkCode = await GetLinkCode();

            //Device -> SYSADEX_Device :/sysadex/<deviceType>/<deviceId>/linkuser/<linkCode>

            IotMessageResponse<LinkUserResponse> linkUserResponse;
            if (linkCode.Status != IotMsgStatus.Error)
            {
                var request = new LinkUserRequest
                {
                    username = addLinkedUser.username,
                    password = addLinkedUser.password,
                    deviceName = addLinkedUser.deviceName,
                    linkCode = linkCode.Entity.linkCode
                };
                //Link user
                linkUserResponse = await LinkUserWithCode(request);

                // The acknowledgement is sent only when the link succeeded.
                if (linkUserResponse.Status != IotMsgStatus.Error)
                {
                    await LinkUserAcknowledge(linkCode.Entity.linkCode);
                }
            }
            else
            {
                // A failed link-code request is carried over into a LinkUserResponse with an empty
                // entity, so callers get one response type either way.
                linkUserResponse = new IotMessageResponse<LinkUserResponse>
                {
                    Status = IotMsgStatus.Error,

                    ResponseTopic = linkCode.ResponseTopic,
                    ErrorMessage = linkCode.ErrorMessage,
                    Body = linkCode.Body,
                    RequestMessage = linkCode.RequestMessage,
                    Entity = new LinkUserResponse()
                };
            }
            return linkUserResponse;
        }

        /// <summary>
        /// Every link-code request waits on the one fixed topic "linkcode". When several are in
        /// flight, whichever waiter checks the list first takes the oldest queued reply.
        /// </summary>
        private async Task<IotMessageResponse<LinkCodeResponse>> GetLinkCode()
        {
            //Device ->DeviceMngmt :/sysadex/<deviceType>/<deviceId>/getlinkcode
            var getLinkCode = "getlinkcode";
            return await Publish<LinkCodeResponse>(getLinkCode, "linkcode", null);
        }

        private async Task<IotMessageResponse<LinkUserResponse>> LinkUserWithCode(LinkUserRequest request)
        {
            //Device -> SYSADEX_Device: /sysadex/<deviceType>/<deviceId>/linkuser/<linkCode>
            var requestTopicAction = "linkuser";
            // The reply topic includes the code. For code "ABC123" it is "<device
            // topic>/linkuser/ABC123".
            return await Publish<LinkUserResponse>(requestTopicAction, requestTopicAction + "/" + request.linkCode, request);
        }

        private async Task<IotMessageResponse<LinkUserResponse>> RemoteLinkUserWithAuthCode(LinkUserAuthToken request)
        {
            //Device ->SYSADEX_Device: /sysadex/<deviceType>/<deviceId>/linkuserwithauthtoken
            var requestTopicAction = "linkuserwithauthtoken";
            // The request goes to "linkuserwithauthtoken", but the reply is awaited on
            // "linkuser/<code>", the same topic the credential-based link uses.
            var linkUserResponse = await Publish<LinkUserResponse>(requestTopicAction, "linkuser/" + request.linkCode, request);
            // A missing entity or principal id covers error replies and timeouts alike, since
            // Publish returns those as responses without an entity. Both end in this exception
            // before any certificate is saved.
            if (linkUserResponse.Entity?.principalId == null)
            {
                throw new IotException("User not linked. Error: " + linkUserResponse.Body);
            }
            //saving certificate to pem
            _certificateHelper.SaveAsPem(linkUserResponse.Entity.certificateMetadata, "user_" + linkUserResponse.Entity.principalId);
            return linkUserResponse;
        }

        /// <summary>
        /// Posts "SUCCESS" to "linkuser/&lt;code&gt;/acknowledge" without waiting for a reply.
        /// LinkUser, RemoteLinkUser and RaiseSignalREvent each call it after a link succeeds.
        /// </summary>
        private async Task<IotMessageResponse<NullResponse>> LinkUserAcknowledge(string linkCode)
        {
            var acknowledgeTopic = "linkuser/" + linkCode + "/acknowledge";
            var ack = new IotMessageAcknowledge
            {
                status = "SUCCESS"
            };
            return await Publish<NullResponse>(acknowledgeTopic, null, ack);
        }

        public async Task<IotMessageResponse<NullResponse>> UnlinkUser(string principalId)
        {
            var action = "user/" + principalId + "/unlink";
            // The UserAuthKey makes Publish use this principal's own client, and GetUserClient
            // creates and connects one if none exists yet.
            var response = await Publish<NullResponse>(action, action + "/status", null, new UserAuthKey(principalId));
            // Only the exact body "SUCCESS" counts here, which is also the body ClientMsgReceived
            // maps to Success status.
            if (response.Body == "SUCCESS")
            {
                //Kill the user client 
                if (_userClients.ContainsKey(principalId))
                {
                    var userClient = _userClients[principalId];
                    var responseTopic = action + "/status";
                    // The full topic is rebuilt the same way Publish built it, so it matches the
                    // key recorded in _subscribedList.
                    var responseTopicFullName = (responseTopic.StartsWith(AwsTopicPrefix)) ? responseTopic : DeviceTopic + "/" + responseTopic;
                    // The MQTT unsubscribe goes out before the client is disconnected.
                    // DisconnectOneClient would then remove the remaining entries for this client
                    // anyway.
                    Unsubscribe(responseTopicFullName, userClient);
                    DisconnectOneClient(userClient);
                    // Removing the entry means the next user-scoped call for this principal builds
                    // and connects a new client.
                    _userClients.Remove(principalId);
                }
            }
            return response;
        }
        /// <summary>
        /// The user-scoped queries below all run on the principal's own client. Each reply topic is
        /// the request action without its "get" prefix, for example "getuserstoragequotainfo" out
        /// and "userstoragequotainfo" back.
        /// </summary>
        public Task<IotMessageResponse<UserStorageQuotaInfoResponse>> GetUserStorageQuota(string principalId)
        {
            var action = "user/" + principalId + "/getuserstoragequotainfo";
            return Publish<UserStorageQuotaInfoResponse>(action, "user/" + principalId + "/userstoragequotainfo", null, new UserAuthKey(principalId));
        }

        public Task<IotMessageResponse<List<AssetResponse>>> GetAssetsV2(string principalId)
        {
            var action = "user/" + principalId + "/getassetsv2";
            return Publish<List<AssetResponse>>(action, "user/" + principalId + "/assetsv2", null, new UserAuthKey(principalId));
        }

        public Task<IotMessageResponse<List<AssetResponse>>> GetAssetsByFolderAssetId(string principalId, string folderAssetId, AssetRequestPaged assetRequestPaged)
        {
            // Both topics carry the principal and folder ids, and the paging request is the JSON
            // body.
            var action = "user/" + principalId + "/folder/" + folderAssetId + "/getassets";
            return Publish<List<AssetResponse>>(action, "user/" + principalId + "/folder/" + folderAssetId + "/assets", assetRequestPaged, new UserAuthKey(principalId));
        }

        public Task<IotMessageResponse<CreateFolderResponse>> CreateFolder(string principalId, CreateFolderRequest createFolderRequest)
        {
            var action = "user/" + principalId + "/createfolder";
            return Publish<CreateFolderResponse>(action, "user/" + principalId + "/createfolder/status", createFolderRequest, new UserAuthKey(principalId));
        }

        public Task<IotMessageResponse<SecureDownloadUrlResponse>> GetSecureDownloadUrl(string principalId, string fileAssetId)
        {
            var action = "user/" + principalId + "/file/" + fileAssetId + "/getsecuredownloadurl";
            return Publish<SecureDownloadUrlResponse>(action, "user/" + principalId + "/file/" + fileAssetId + "/securedownloadurl", null, new UserAuthKey(principalId));
        }

        public Task<IotMessageResponse<SecureDownloadUrlResponse>> GetSecureUploadUrl(string principalId, FileUploadRequest fileUploadRequest)
        {
            // The reply is read as a SecureDownloadUrlResponse, the same type GetSecureDownloadUrl
            // returns.
            var action = "user/" + principalId + "/file/getsecureuploadurl";
            return Publish<SecureDownloadUrlResponse>(action, "user/" + principalId + "/file/secureuploadurl", fileUploadRequest, new UserAuthKey(principalId));
        }

        /// <summary>
        /// These status and metadata updates have no reply topic. The returned task holds only the
        /// request message and completes once the publish call has run.
        /// </summary>
        public Task<IotMessageResponse<NullResponse>> UpdateMetadata(UpdateMetadataRequest updateMetadataRequest)
        {
            var action = "updatemetadata";
            return Publish<NullResponse>(action, null, updateMetadataRequest);
        }

        public Task<IotMessageResponse<NullResponse>> UpdateDeviceStatus(UpdateDeviceStatusRequest status)
        {
            var action = "devicestatus";
            return Publish<NullResponse>(action, null, status);
        }

        public Task<IotMessageResponse<NullResponse>> UpdateDeviceStatusV2(UpdateDeviceStatusRequestV2 status)
        {
            var action = "devicestatusv2";
            return Publish<NullResponse>(action, null, status);
        }

        public bool SubscribeToShadowUpdates()
        {
            // The shadow topics use _deviceId as the thing name, and "$aws" topics are not given
            // the device prefix.
            Subscribe("$aws/things/" + _deviceId + "/shadow/update/delta", _client);
            // This blocks the calling thread for half a second after each delta subscription,
            // including from the constructor and Connect.
            this.SlightDelayAfterSubscribe();
            return true;
        }

        /// <summary>
        /// Subscribe to the shadow for commands received while the device was offline. On subscription, request the shadow.
        /// </summary>
        public bool SubscribeToOfflineComands()
        {
            // The get request is published directly, not through Publish, so nothing waits for it.
            // The accepted reply is handled as a shadow command by ClientMsgReceived, which also
            // appends it to the response list.
            Subscribe("$aws/things/" + _deviceId + "/shadow/get/accepted", _client);
            _client.Publish("$aws/things/" + _deviceId + "/shadow/get", EncodeHelper.EncodeJsonObject(null));
            return true;
        }

        /// <summary>
        /// This delay is brought in only erase in the scenario, where rejected events comes up for erase shadow even before update topic subscription happens. 
        /// This creates issue that cloud receives the rejected message saying update.
        /// </summary>
        private void SlightDelayAfterSubscribe()
        {
            Thread.Sleep(500);
        }

        public Task<IotMessageResponse<ShadowResponse>> GetShadow()
        {
            // The rejected topic is subscribed, but the wait below is only on the accepted topic.
            // A rejection is queued under its own topic, and this call then ends on the 60-second
            // timeout with an error response.
            var deviceIdTopicFilter = "$aws/things/" + _deviceId + "/shadow/get/rejected";
            Subscribe(deviceIdTopicFilter, _client);
            this.SlightDelayAfterSubscribe();
            var action = "$aws/things/" + _deviceId + "/shadow/get";
            // An accepted reply serves as this call's response. If it holds a desired command, it
            // is also dispatched as a remote command.
            return Publish<ShadowResponse>(action, action + "/accepted", null);
        }

        /// <summary>
        /// Acknowledge a command.
        /// </summary>
        /// <param name="data">Remote Command Acknowledgment</param>
        /// <returns>data that was sent to the cloud.</returns>
        public Task<IotMessageResponse<NullResponse>> AcknowledgeRemoteCommand(RemoteCommandAck data, string commandExecutionId)
        {
            // Results go to "command/<commandExecutionId>/result" with no reply topic, so nothing
            // is awaited.
            var action = "command/" + commandExecutionId + "/result";
            return Publish<NullResponse>(action, null, data);
        }

        private Task<IotMessageResponse<NullResponse>> AcknowledgeRemoteCommand(string commandExecutionId, bool success, string failureReason = null, Dictionary<string, object> result = null)
        {
            // A success acknowledgement is a default RemoteCommandAck. Status "failed", the reason
            // and the result dictionary are set only on failure, so a result passed with success
            // is dropped.
            var ack = !success ? new RemoteCommandAck { status = "failed", failureReason = failureReason, result = result } : new RemoteCommandAck();

            return AcknowledgeRemoteCommand(ack, commandExecutionId);
        }

        /// <summary>
        /// Clear the command on the shadow document, set command portion to null
        /// </summary>
        public Task<IotMessageResponse<object>> ClearCommand()
        {
            // The anonymous object gives the nested shape state.desired.command, with command set
            // to null.
            var clearCommandObject = new
            {
                state = new
                {
                    desired = new
                    {
                        command = (string)null
                    }
                }
            };

            var action = "$aws/things/" + _deviceId + "/shadow/update";
            // The topic starts with "$aws", so it is sent unprefixed, and no reply is awaited.
            return Publish<object>(action, null, clearCommandObject);
        }

        public Task<IotMessageResponse<LatestFirmwareInfoResponse>> GetLatestFirmwareInfo()
        {
            //Device ->SYSADEX_Device: /sysadex/<deviceTypeName>/<deviceId>/getlatestfirmwareinfo               
            var requestTopicAction = "getlatestfirmwareinfo";
            // The reply is awaited on "latestfirmware" under the device topic.
            return Publish<LatestFirmwareInfoResponse>(requestTopicAction, "latestfirmware", null);
        }

        public Task<IotMessageResponse<NullResponse>> SendTelemetryData(List<Dictionary<string, object>> telemetryRecords)
        {
            // The records are wrapped with this device's id and type, then published on
            // "telemetry" without waiting.
            var telemetryData = new TelemetryData
            {
                deviceId = _deviceId,
                deviceType = _options.DeviceType,
                records = telemetryRecords
            };
            var action = "telemetry";
            return Publish<NullResponse>(action, null, telemetryData);
        }

        public Task<IotMessageResponse<NullResponse>> SendEventData(EventData eventData)
        {
            // The caller's timestamp is always overwritten with the current UTC date and time, in
            // ISO 8601 round-trip form.
            eventData.timestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            var action = "event";
            return Publish<NullResponse>(action, null, eventData);
        }

        public Task<IotMessageResponse<NullResponse>> SendToMetricManager(MetricManagerItem item)
        {

            //Device -> MetricsManagerService : /sysadex/<deviceTypeName>/<deviceId>/metricsmanagerlogs
            var action = "metricsmanagerlogs";
            // Published on "metricsmanagerlogs" with no reply awaited.
            return Publish<NullResponse>(action, null, item);
        }

        public Task<IotMessageResponse<IotMessageAcknowledge>> UpdateDeviceName(string principalId, string deviceName)
        {
            //Device ->DeviceManagementService  : /sysadex/<deviceTypeName>/<deviceId>/user/<principalId>/updatedevicename
            var updateDeviceNameRequest = new UpdateDeviceNameRequest()
            {
                deviceName = deviceName
            };
            var action = "user/" + principalId + "/updatedevicename";
            // This uses the same request topic as RenameDevice, but runs on the principal's client
            // and waits on "/status" for an IotMessageAcknowledge.
            return Publish<IotMessageAcknowledge>(action, "user/" + principalId + "/updatedevicename/status", updateDeviceNameRequest, new UserAuthKey(principalId));
        }

        public Task<IotMessageResponse<NullResponse>> UpdateDevicePin(string principalId, UpdateDevicePin updateDevicePin)
        {
            //Device ->DeviceManagementService  : /sysadex/<deviceTypeName>/<deviceId>/user/<principalId>/updatepin
            var action = "user/" + principalId + "/updatepin";
            // The caller supplies requestId, and it becomes the last segment of the reply topic.
            // Two updates with the same id would wait on one topic.
            return Publish<NullResponse>(action, action + "/" + updateDevicePin.requestId, updateDevicePin, new UserAuthKey(principalId));
        }

        #region Low level code

        /// <summary>
        /// The device's own connection, built in the constructor, used whenever no user auth key is
        /// given.
        /// </summary>
        private readonly MqttClient _client;
        /// <summary>
        /// One MQTT client per principal, created on demand by GetUserClient. Access to it is not
        /// guarded by _lock.
        /// </summary>
        private readonly Dictionary<string, MqttClient> _userClients;
        // Each subscribed topic, with the client that subscribed to it.
        private readonly Dictionary<string, MqttClient> _subscribedList = new Dictionary<string, MqttClient>();
        private readonly ISimpleLogger _simpleLogger;
        /// <summary>
        /// Guards the subscription list, the linked-user set and the response list. It is also the
        /// Monitor that WaitForResponse waits on and ClientMsgReceived pulses.
        /// </summary>
        private readonly object _lock = new object();
        private readonly DeviceIdAndType _options;
        private readonly string _deviceId;
        /// <summary>
        /// Replies not yet claimed by a waiter, in arrival order. A reply no waiter asks for stays
        /// here.
        /// </summary>
        private readonly List<IotMessageResponse> _responses = new List<IotMessageResponse>();
        /// <summary>
        /// This is shared across threads and overwritten by each WaitForResponse call before it
        /// waits. Every call shown passes 0, so it stays at 60 seconds.
        /// </summary>
        private TimeSpan _timeout = TimeSpan.FromSeconds(60);
        private readonly CertificateHelper _certificateHelper;
        private const string AwsTopicPrefix = "$aws";
        /// <summary>
        /// For DeviceType "x" and device "d1" this gives "sysadex/x/d1", the prefix for every
        /// action that does not start with "$aws".
        /// </summary>
        private string DeviceTopic => "sysadex/" + _options.DeviceType + "/" + _deviceId;
        /// <summary>
        /// Reply topics listed here go to RaiseSignalREvent instead of the response list, until a
        /// reply removes them.
        /// </summary>
        private readonly HashSet<string> _subscribedLinkedUserResponseList = new HashSet<string>();

        /// <summary>
        /// Singleton per device instance allows an inherited class to call into any methods.
        /// This is required since this class is running in a low resource device listening for connects/disconnects etc.
        /// </summary>
        public static IDeviceMqttClient Instance { get; private set; }

        /// <summary>
        /// Required initialization call - creates singleton instance, A simple logger is required.
        /// </summary>
        /// <param name="simpleLogger">Logging interface</param>
        /// <param name="options">Device Type and device Id</param>
        public static void InitializeInstance(ISimpleLogger simpleLogger, DeviceIdAndType options)
        {
            // A second call replaces the previous instance without disconnecting it.
            Instance = new DeviceMqttClient(simpleLogger, options);
        }

        /// <summary>
        /// Constructor use this only for a test - use InitializeInstance to initialize a singleton
        /// </summary>
        /// <param name="simpleLogger">Logging interface</param>
        /// <param name="options">Device Type and device Id</param>
        /// <param name="connect">false to post connect next</param>
        public DeviceMqttClient(ISimpleLogger simpleLogger, DeviceIdAndType options, bool connect = true)
        {
            _simpleLogger = simpleLogger;
            _options = options;
            _deviceId = options?.DeviceId;
            _userClients = new Dictionary<string, MqttClient>();

            _certificateHelper = new CertificateHelper();
            var ca = CertificateFilePathHelper.Instance.CertificateAuthority();
            var pem = CertificateFilePathHelper.Instance.DevicePemCert(_deviceId);
            var pk = CertificateFilePathHelper.Instance.DevicePemCertPrivateKey(_deviceId);
            // The root CA file is written before the client is built, so the factory always gets a
            // CA path that exists.
            if (!File.Exists(ca))
            {
                InitializeAwsRootPublicKeyFile();
            }
            _client = MqttClientFactory.GetClient(SysadexUrls.Instance.AwsMqttUrl, SysadexUrls.Instance.AwsIotPort, ca, pem, pk, connect);
            // The handler is attached here. DisconnectOneClient detaches it again, and Connect
            // attaches it anew.
            _client.MqttMsgPublishReceived += ClientMsgReceived;
            // With connect false, no topic is subscribed until Connect runs.
            if (connect)
            {
                SubscribeMqttTopics();
            }
        }

        public bool IsConnected => _client.IsConnected;

        /// <summary>
        /// Establish a connection with aws mqtt and subscribe to the device topics.
        /// </summary>
        public void Connect()
        {
            // Only need to connect and subscribe once.
            if (!_client.IsConnected)
            {
                // Removed first, so the handler is attached once whether or not DisconnectClient ran.
                _client.MqttMsgPublishReceived -= ClientMsgReceived;
                _client.MqttMsgPublishReceived += ClientMsgReceived;
                // The client id is "client_" plus the first sixteen hex digits of a new GUID, so it
                // differs on each connect and from other clients'.
                _client.Connect("client_" + Guid.NewGuid().ToString("N").Substring(0, 16));
                // This subscribes the shadow delta topic again. It is not skipped as already
                // subscribed, because disconnecting cleared this client's entries.
                this.SubscribeMqttTopics();
            }
        }

        public void DisconnectClient()
        {
            DisconnectOneClient(_client);
            //kill all the user clients too disconnect
            foreach (var key in _userClients.ToList())
            {
                DisconnectOneClient(key.Value);
                _userClients.Remove(key.Key);
            }
        }

        /// <summary>
        /// The handler is detached first, so a message arriving during shutdown is not handled for
        /// this client.
        /// </summary>
        public void DisconnectOneClient(MqttClient client)
        {
            client.MqttMsgPublishReceived -= ClientMsgReceived;
            // Its subscriptions end with it, so a client connected later subscribes to them again.
            lock (_lock)
            {
                foreach (var topic in _subscribedList.Where(s => s.Value == client).Select(s => s.Key).ToList())
                    _subscribedList.Remove(topic);
            }
            if (client.IsConnected)
            {
                // Disconnect runs under _lock, so it cannot interleave with ClientMsgReceived
                // queuing a message or Subscribe updating the lists. A failure is logged and not
                // rethrown.
                lock (_lock)
                {
                    try
                    {
                        client.Disconnect();
                    }
                    catch (Exception e)
                    {
                        _simpleLogger.Verbose("Error in disconnecting the client : " + e.Message);
                    }
                }
            }
            else
            {
                _simpleLogger.Verbose("Mqtt Client already disconnected");
            }
        }

        private void ClientMsgReceived(object sender, MqttMsgPublishEventArgs e)
        {
            // The status is taken from the raw text. Exactly "SUCCESS" gives Success. A body
            // starting with {"errorCode" or {"errorDescription", with no space after the brace,
            // gives Error. Any other body keeps the type's default status. So { "errorCode":...
            // with a space is not treated as an error.
            string body = EncodeHelper.Decode(e.Message);
            _simpleLogger.Verbose("-> Client received. topic: " + e.Topic + ", body: " + body);

            var iotMessageResponse = new IotMessageResponse { Body = body, ResponseTopic = e.Topic };

            if (body != null)
            {
                if (body == "SUCCESS")
                    iotMessageResponse.Status = IotMsgStatus.Success;
                else if (body.StartsWith("{\"errorCode\"") || body.StartsWith("{\"errorDescription\""))
                    iotMessageResponse.Status = IotMsgStatus.Error;
            }

            #region SUBSCRIBE TO SHADOW          
            // Shadow messages are parsed here as JSON so the command object can be dispatched on its
            // own, apart from the response queue.
            if (e.Topic == "$aws/things/" + _deviceId + "/shadow/get/accepted")
            {
                // JObject.Parse throws on a body that is not JSON. The handler then stops before
                // the message is dispatched or queued.
                var command = (JObject)JObject.Parse(body)["state"]?["desired"]?["command"];
                if (command != null)
                {
                    // OnShadowAcceptedResponseRaised is async void. This call returns at its first
                    // pending await, and the same message is still queued below.
                    OnShadowAcceptedResponseRaised(command);
                }
            }
            else if (e.Topic == "$aws/things/" + _deviceId + "/shadow/update/delta")
            {
                // Delta messages carry changed fields directly under state, so the command is read
                // one level higher than on get/accepted.
                var command = (JObject)JObject.Parse(body)["state"]?["command"];
                if (command != null)
                {
                    OnShadowAcceptedResponseRaised(command);
                }
            }
            #endregion SUBSCRIBE TO SHADOW

            //Raising SignalR Event instead of signalling Wait Handle.
            lock (_lock)
            {
                // Because linked-user topics are not queued, no WaitForResponse call can receive
                // them. They are handled only by RaiseSignalREvent.
                if (_subscribedLinkedUserResponseList.Contains(iotMessageResponse.ResponseTopic))
                    RaiseSignalREvent(iotMessageResponse);
                else
                    _responses.Add(iotMessageResponse);

                // Every message wakes every waiter, queued or not. Waiters then re-check the list
                // and wait again.
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>
        /// Method that raises SignalR event.
        /// </summary>
        /// <param name="iotMessageResponse">Response received on the Device for Wait Handle.</param>
        public async void RaiseSignalREvent(IotMessageResponse iotMessageResponse)
        {
            // This is called while ClientMsgReceived holds _lock. Everything before its first
            // pending await runs under that lock, and exceptions end up in the catch instead of
            // reaching the MQTT library.
            try
            {
                var responseT = new IotMessageResponse<LinkUserResponse>
                {
                    Body = iotMessageResponse.Body,
                    ResponseTopic = iotMessageResponse.ResponseTopic,
                    Status = iotMessageResponse.Status
                };
                // A null body makes StartsWith throw, and the catch reports that through IotError.
                if (iotMessageResponse.Body.StartsWith("{\"errorCode\"") || iotMessageResponse.Body.StartsWith("{\"errorDescription\""))
                {
                    var deserializedError = JObject.Parse(iotMessageResponse.Body);
                    // If one of the two keys is missing, the indexer yields null and ToString
                    // throws. The catch below then reports that exception instead of the parsed
                    // error.
                    responseT.ErrorMessage = new IotErrorMessage
                    {
                        errorCode = deserializedError["errorCode"].ToString(),
                        errorMessage = deserializedError["errorDescription"].ToString()
                    };
                }
                // Success means the literal body "SUCCESS", so no entity is read and the event
                // below carries null user fields. Only Nominal bodies are deserialized into a
                // LinkUserResponse.
                switch (iotMessageResponse.Status)
                {
                    case IotMsgStatus.Error:
                        {
                            IotError?.Invoke(this, new IotCommandException(responseT.ErrorMessage));
                            break;
                        }
                    case IotMsgStatus.Success:
                        break;
                    case IotMsgStatus.Nominal:
                        {
                            responseT.Entity = JsonSerializeUtil.Deserialize<LinkUserResponse>(iotMessageResponse.Body);
                            _simpleLogger.Verbose($"Response received for  '{ iotMessageResponse.ResponseTopic }': {iotMessageResponse.Body }");
                            break;
                        }
                    default:
                        {
                            var msg = $"status {iotMessageResponse.Status} not recognized.";
                            responseT.ErrorMessage = new IotErrorMessage
                            {
                                errorCode = "NO_STATUS",
                                errorMessage = msg
                            };
                            IotError?.Invoke(this, new IotCommandException(msg));
                            break;
                        }
                }

                // This checks the status copied from the message, so the default branch's
                // "NO_STATUS" error is followed by the success path below.
                if (responseT.Status != IotMsgStatus.Error)
                {
                    // The link code is taken to be the last six characters of the response topic.
                    // For "sysadex/x/d1/linkuser/ABC123" that gives "ABC123".
                    var linkedCode = iotMessageResponse.ResponseTopic.Substring(iotMessageResponse.ResponseTopic.Length - 6);
                    //Acknowledge Link user received
                    await LinkUserAcknowledge(linkedCode);

                    var linkUserEventArgs = new RemoteLinkUserEventArgs
                    {
                        LinkedUserPrincipalId = responseT.Entity?.principalId,
                        UserRole = responseT.Entity?.userRole,
                        FamilyName = responseT.Entity?.familyName,
                        FriendlyName = responseT.Entity?.friendlyName,
                        CommandInvokedFromSubscribe = true
                    };
                    // Removing the topic sends any later message on it to the response list. Its
                    // MQTT subscription stays, because Subscribe recorded it only in this set.
                    _subscribedLinkedUserResponseList.Remove(responseT.ResponseTopic);
                    RemoteLinkUserEvent?.Invoke(this, linkUserEventArgs);
                }
                else
                {
                    var msg = "errorMessage:" + responseT.ErrorMessage.errorMessage + ", errorCode:" + responseT.ErrorMessage.errorCode;
                    _subscribedLinkedUserResponseList.Remove(responseT.ResponseTopic);
                    IotError?.Invoke(this, new IotCommandException(msg));
                }
            }
            catch (Exception exception)
            {
                IotError?.Invoke(this, new IotCommandException(exception.Message));
            }
        }

        /// <summary>
        /// Dispatches on the command's key to one typed event, with an unknown key going to the
        /// generic command event. The finally block always sends a result for the execution id and
        /// then clears the command from the shadow, in that order. Exceptions thrown by event
        /// handlers are caught like parse errors and lead to a failed acknowledgement.
        /// </summary>
        private async void OnShadowAcceptedResponseRaised(JObject shadowCommand)
        {
            if (shadowCommand == null)
            {
                return;
            }
            
            // A missing key gives null, which the switch sends to the default branch.
            var key = (string)shadowCommand["key"];
            var hasRemoteError = false;
            string failureReason = null;
            var linkUserResponse = new IotMessageResponse<LinkUserResponse>();
            // RemoteLinkUser writes the link code it got onto this request, even when it throws.
            var linkUserAuthToken = new LinkUserAuthToken();
            var executionId = (string)shadowCommand["executionId"];

            try
            {
                switch (key)
                {
                    case "unlinkUser":
                        {
                            var eventArgs =
                                new RemoteUnlinkUserEventArgs
                                {
                                    ExecutionId = executionId,
                                    Key = key,
                                    ExexcutorPrincipalId =
                                        (string)shadowCommand["principalId"],
                                    UnlinkedUserPrincipalId =
                                        (string)shadowCommand["parameters"]
                                            ?["principalId"],
                                    Type = (string)shadowCommand["type"],
                                };

                            // The event is raised before the certificate is deleted. If a handler
                            // throws, the deletion is skipped and the command is acknowledged as
                            // failed.
                            RemoteUnlinkUserEvent?.Invoke(this, eventArgs);
                            _certificateHelper.DeleteUserCert(
                                eventArgs.UnlinkedUserPrincipalId);
                            break;
                        }
                    case "modifyDeviceName":
                        {
                            var eventArgs = new RemoteRenameDeviceEventArgs
                            {
                                ExecutionId = executionId,
                                Key = key,
                                ExexcutorPrincipalId =
                                    (string)shadowCommand["principalId"],
                                NewDeviceName =
                                    (string)shadowCommand["parameters"]
                                        ?["name"],
                                Type = (string)shadowCommand["type"]
                            };
                            RemoteRenameDeviceEvent?.Invoke(this, eventArgs);
                            break;
                        }
                    case "disconnectDevice":
                        {
                            var eventArgs = new RemoteDisconnectDeviceEventArgs
                            {
                                ExecutionId = executionId,
                                Key = key,
                                ExexcutorPrincipalId =
                                    (string)shadowCommand["principalId"],
                                Type = (string)shadowCommand["type"]
                            };
                            RemoteDisconnectDeviceEvent?.Invoke(this, eventArgs);
                            // Only certificates are removed here. The MQTT client itself is not
                            // disconnected by this branch.
                            _certificateHelper.DeleteCertsOnDeviceReset();
                            break;
                        }
                    case "LINK_USER":
                        {
                            var authToken =
                                (string)shadowCommand["parameters"]
                                    ?["authToken"];
                            linkUserAuthToken.authToken = authToken;
                            // Failures in the remote link come back as exceptions and land in the
                            // catch. The finally block then sends the negative link
                            // acknowledgement instead of a command result.
                            linkUserResponse =
                                await RemoteLinkUserAndSaveCert(
                                    linkUserAuthToken);

                            if (linkUserResponse.Entity?.principalId == null)
                            {
                                throw new IotException("Waiting for user to get linked.");
                            }

                            var eventArgs = new RemoteLinkUserEventArgs
                            {
                                LinkedUserPrincipalId =
                                    linkUserResponse.Entity?.principalId,
                                UserRole = linkUserResponse.Entity?.userRole,
                                FamilyName = linkUserResponse.Entity?.familyName,
                                FriendlyName = linkUserResponse.Entity?.friendlyName
                            };
                            RemoteLinkUserEvent?.Invoke(this, eventArgs);
                            break;
                        }
                    // No network call is made for this key. The user fields are read from
                    // parameters and passed to the event, and the command is acknowledged as a
                    // success.
                    case "USER_LINKED":
                        {
                            var principalId =
                                (string)shadowCommand["parameters"]
                                    ?["principalId"];
                            var userRole =
                                (string)shadowCommand["parameters"]
                                    ?["userRole"];
                            var familyName =
                                (string)shadowCommand["parameters"]
                                    ?["familyName"];
                            var friendlyName =
                                (string)shadowCommand["parameters"]
                                    ?["friendlyName"];

                            var eventArgs = new RemoteLinkUserEventArgs
                            {
                                LinkedUserPrincipalId = principalId,
                                UserRole = userRole,
                                FamilyName = familyName,
                                FriendlyName = friendlyName
                            };
                            RemoteLinkUserEvent?.Invoke(this, eventArgs);
                            break;
                        }
                    case "modifyUserRole":
                        {
                            var eventArgs = new RemoteModifyUserRoleEventArgs
                            {
                                ExecutionId = executionId,
                                Key = key,
                                ExexcutorPrincipalId =
                                    (string)shadowCommand["principalId"],
                                UserPrincipalId =
                                    (string)shadowCommand["parameters"]
                                        ?["affectedUserPrincipalId"],
                                NewRole =
                                    (string)shadowCommand["parameters"]
                                        ?["newRole"],
                                Type = (string)shadowCommand["type"]
                            };
                            RemoteModifyUserRoleEvent?.Invoke(this, eventArgs);
                            break;
                        }
                    default:
                        {
                            // Build up the generic command-- the rest of the fields in shadowCommand.
                            var eventArgs = new IotRemoteCommandEventArgs();
                            eventArgs.Key = key;
                            eventArgs.ExecutionId = executionId;
                            eventArgs.ExexcutorPrincipalId =
                                (string)shadowCommand["principalId"];
                            eventArgs.Type = (string)shadowCommand["type"];

                            // DateTime.TryParse uses the current culture. A missing or unparseable
                            // timestamp gives DateTime.MinValue instead of an error.
                            eventArgs.Timestamp =
                                DateTime.TryParse(
                                    (string)shadowCommand["timestamp"],
                                    out DateTime dt) ? dt : DateTime.MinValue;
                            // Parameters must be a flat object whose values convert to strings. A
                            // missing parameters field or a nested object makes this line throw,
                            // and the command is acknowledged as failed.
                            eventArgs.Parameters =
                                shadowCommand["parameters"]
                                    .ToObject<Dictionary<string, string>>();
                            RemoteCommandEvent?.Invoke(this, eventArgs);
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                _simpleLogger.Verbose("Error receiving remote command: '" + e.Message + "'");

                hasRemoteError = true;
                failureReason = e.Message;
                // The key and execution id are wrapped with the original exception, so IotError
                // subscribers can tell which command failed.
                var remoteCommandException = new IotRemoteCommandException(key, executionId, "Command Key = " + key + ", Execution Id = " + executionId + " ", e);
                IotError?.Invoke(this, remoteCommandException);
            }
            finally
            {
                // Clear command in shadow
                if (hasRemoteError)
                {
                    // A failed link-user command is answered on the link code's acknowledge topic,
                    // not on the command result topic.
                    if (key == "LINK_USER")
                    {
                        // The link code is null here only if the failure happened before a link
                        // code was obtained.
                        await LinkUserNegativeAcknowledge(linkUserAuthToken.linkCode);
                    }
                    else
                    {
                        await AcknowledgeRemoteCommand(executionId, false, failureReason);
                    }
                }
                else
                {
                    await AcknowledgeRemoteCommand(new RemoteCommandAck(), executionId);
                }

                // The command is cleared even after a failure, so a failed command is not
                // delivered again from the shadow.
                await ClearCommand();
            }
        }

        // Subscribe to all the topics we should be listening for.
        public void SubscribeMqttTopics()
        {
            // Only the delta topic is subscribed here. The get/accepted topic is added by
            // SubscribeToOfflineComands when a caller asks for it.
            this.SubscribeToShadowUpdates();
        }

        /// <summary>
        /// The dictionary is checked and filled without a lock. The new client is connected by the
        /// factory with connect set to true.
        /// </summary>
        private MqttClient GetUserClient(string principalId)
        {
            if (!_userClients.ContainsKey(principalId))
            {
                var ca = CertificateFilePathHelper.Instance.CertificateAuthority();
                var pem = CertificateFilePathHelper.Instance.UserPemCert(principalId);
                // A blank user certificate or key path falls back to the device's own certificate
                // or key, each chosen separately.
                if (string.IsNullOrWhiteSpace(pem))
                {
                    pem = CertificateFilePathHelper.Instance.DevicePemCert(_deviceId);
                }
                var pk = CertificateFilePathHelper.Instance.UserPemCertPrivateKey(principalId);
                if (string.IsNullOrWhiteSpace(pk))
                {
                    pk = CertificateFilePathHelper.Instance.DevicePemCertPrivateKey(_deviceId);
                }

                var client = MqttClientFactory.GetClient(SysadexUrls.Instance.AwsMqttUrl, SysadexUrls.Instance.AwsIotPort, ca, pem, pk, true);
                // User clients share the same handler, so their replies land in the same response
                // list as the device client's.
                client.MqttMsgPublishReceived += ClientMsgReceived;
                _userClients.Add(principalId, client);
            }
            return _userClients[principalId];
        }


        /// <summary>
        /// Builds the request, subscribes to the response topic, publishes, and then waits on a
        /// worker thread. Topics starting with "$aws" are used as they are. Any other topic is
        /// prefixed with DeviceTopic: for DeviceType "x", device "d1" and action "ping", the result
        /// is "sysadex/x/d1/ping". When a user auth key is given, the request goes out on that
        /// user's own client rather than the device client.
        /// </summary>
        private Task<IotMessageResponse<T>> Publish<T>(string action, string responseTopic, object requestBody, UserAuthKey userAuthKey = null)
        {
            //Publish same generic as mobile
            var request = new IotRequestMessage
            {
                Body = requestBody,
                RequestTopic = (action.StartsWith(AwsTopicPrefix)) ? action : DeviceTopic + "/" + action
            };
            // A user auth key selects that principal's client, creating one if needed. Otherwise
            // the device client sends the request.
            var client = userAuthKey != null ? GetUserClient(userAuthKey.PrincipalId) : _client;
            if (responseTopic != null)
            {
                request.ResponseTopic = (responseTopic.StartsWith(AwsTopicPrefix)) ? responseTopic : DeviceTopic + "/" + responseTopic;
                // The subscription is made before the publish, so a quick reply is not missed.
                Subscribe(request.ResponseTopic, client);
            }

            //Perform the publish
            client.Publish(request.RequestTopic, EncodeHelper.EncodeJsonObject(requestBody));
            _simpleLogger.Verbose($"Published to topic '{ request.RequestTopic }'");

            // The wait runs on a thread-pool thread, because WaitForResponse blocks on a Monitor
            // for up to the full timeout.
            return Task.Run(() =>
            {
                // Don't wait if we don't expect a response to the publish.
                var response = new IotMessageResponse<T>
                {
                    RequestMessage = request
                };
                if (responseTopic == null)
                {
                    // A publish with no reply topic returns only the request message, with no
                    // status set.
                    return response;
                }

                // If the wait throws, for example on a timeout, the error is raised through
                // IotError and this response is returned with status Error and the exception's
                // message. Callers therefore get an error response rather than an exception.
                response = new IotMessageResponse<T>();

                // Wait for a response to the publish.
                try
                {
                    // Deserialization failures inside WaitForResponse also land in this catch and
                    // become error responses.
                    response = this.WaitForResponse<T>(request);
                }
                catch (Exception e)
                {
                    response.Status = IotMsgStatus.Error;
                    response.ErrorMessage = new IotErrorMessage { errorMessage = e.Message };
                    IotError?.Invoke(this, e);
                }

                return response;
            });
        }

        /// <summary>
        /// Makes a request with a response topic when publishing without waiting for response.
        /// </summary>
        /// <typeparam name="T">Type that the response message body is.</typeparam>
        /// <param name="action">Action of the service the request is intended for.</param>
        /// <param name="responseTopic">Topic the response will populate to.</param>
        /// <param name="requestBody">Request body</param>
        /// <param name="userAuthKey">User credentials for message sent on behalf of the user.</param>
        private void SubscribeForResponse<T>(string action, string responseTopic, object requestBody, UserAuthKey userAuthKey = null)
        {
            // No message is published. Only the reply topic is built and registered as a
            // linked-user topic, with the same prefix rule as Publish.
            var request = new IotRequestMessage()
            {
                Body = requestBody,
                RequestTopic = action.StartsWith(AwsTopicPrefix) ? action : DeviceTopic + "/" + action,
            };
            var client = userAuthKey == null ? _client : GetUserClient(userAuthKey.PrincipalId);

            if (responseTopic != null)
            {
                request.ResponseTopic = responseTopic.StartsWith(AwsTopicPrefix) ? responseTopic : DeviceTopic + "/" + responseTopic;
                Subscribe(request.ResponseTopic, client, true);
            }
            _simpleLogger.Verbose($"Published to topic '{ request.RequestTopic }'");
        }

        /// <summary>
        /// Only topics in _subscribedList are treated as already subscribed, by any connected
        /// client. Linked-user response topics are recorded in their own set, which decides how
        /// incoming messages are routed.
        /// </summary>
        private void Subscribe(string topic, MqttClient client, bool isLinkedUser = false)
        {
            lock (_lock)
            {
                // A topic already recorded for any client is not subscribed again, even when a
                // different client asks.
                if (_subscribedList.ContainsKey(topic))
                {
                    _simpleLogger.Verbose("Already subscribed to topic '" + topic + "'");
                    return;
                }

                // Linked-user topics are kept out of _subscribedList, so repeated calls for one
                // such topic subscribe again at the MQTT level.
                if (isLinkedUser)
                    _subscribedLinkedUserResponseList.Add(topic);
                else
                    _subscribedList.Add(topic, client);
            }

            // QoS level 1 means at-least-once delivery in MQTT, so a duplicate reply can be
            // queued. The subscribe call is made outside the lock.
            client.Subscribe(new[] { topic }, new byte[] { 1 /*Guaranteed Delivery with Acknowledgment*/ });
            _simpleLogger.Verbose("Subscribed to topic '" + topic + "'");
        }

        private void Unsubscribe(string topic, MqttClient client)
        {
            bool subscribed;
            lock (_lock)
            {
                // Only topics recorded in _subscribedList are unsubscribed. Linked-user topics are
                // never unsubscribed here.
                subscribed = _subscribedList.Remove(topic);
            }
            if (subscribed)
            {
                client.Unsubscribe(new[] { topic });
                _simpleLogger.Verbose("Undubscribed to topic '" + topic + "'");
            }
        }

        /// <summary>
        /// All waiters share _lock and one response list, and each message wakes them all. A wake-up
        /// only means some message arrived, not one for this request. A message whose topic does
        /// not match stays in the list for another waiter, and this loop waits again. Each wait
        /// restarts the full timeout, which is 60 seconds when timeSpanInSeconds is 0.
        /// </summary>
        private IotMessageResponse<T> WaitForResponse<T>(IotRequestMessage iotRequestMessage, int timeSpanInSeconds = 0)
        {
            // Zero selects the default of 60 seconds. Any other value is taken as seconds, so 5
            // gives a five-second wait per round.
            _timeout = timeSpanInSeconds == 0 ? TimeSpan.FromSeconds(60) : TimeSpan.FromSeconds(timeSpanInSeconds);

            IotMessageResponse response;
            lock (_lock)
            {
                while (true)
                {
                    // Get latest response with the responseTopic from its history.
                    response = _responses
                        .FirstOrDefault(m => m.ResponseTopic == iotRequestMessage.ResponseTopic);
                    if (response != null)
                    {
                        break;
                    }
                    // The reply may already have come before this wait began, so the list is
                    // checked before each wait.
                    if (!Monitor.Wait(_lock, _timeout))
                    {
                        throw new TimeoutException(String.Format("Processing of request-{0} failed. Timeout = {1}", iotRequestMessage.RequestTopic, _timeout));
                    }
                }
                // The matched reply is removed so another waiter on the same topic cannot take it
                // again.
                _responses.Remove(response);
            }

            var responseT = new IotMessageResponse<T>
            {
                Body = response.Body,
                ResponseTopic = response.ResponseTopic,
                RequestMessage = iotRequestMessage,
                Status = response.Status
            };
            // This repeats the error prefix test from ClientMsgReceived. A body missing errorCode
            // or errorDescription makes ToString on null throw, and Publish turns that into an
            // error response.
            if (response.Body.StartsWith("{\"errorCode\"") || response.Body.StartsWith("{\"errorDescription\""))
            {
                var deserializedError = JObject.Parse(response.Body);
                responseT.ErrorMessage = new IotErrorMessage
                {
                    errorCode = deserializedError["errorCode"].ToString(),
                    errorMessage = deserializedError["errorDescription"].ToString()
                };
            }

            switch (response.Status)
            {
                // An error reply both raises IotError and is returned with Error status, so
                // callers may see it twice.
                case IotMsgStatus.Error:
                    {
                        IotError?.Invoke(this, new IotCommandException(responseT.ErrorMessage));
                        break;
                    }
                case IotMsgStatus.Success:
                    break;
                // Only Nominal replies are deserialized into T. A "SUCCESS" reply returns with no
                // entity.
                case IotMsgStatus.Nominal:
                    {
                        responseT.Entity = JsonSerializeUtil.Deserialize<T>(response.Body);
                        break;
                    }
                default:
                    {
                        var msg = $"status {response.Status} not recognized.";
                        responseT.ErrorMessage = new IotErrorMessage
                        {
                            errorCode = "NO_STATUS",
                            errorMessage = msg
                        };
                        IotError?.Invoke(this, new IotCommandException(msg));
                        break;
                    }
            }

            return responseT;
        }

        /// <summary>
        /// Writes the PEM text held in the string below to the certificate authority path,
        /// replacing any file there. The constructor calls it only when that file does not exist.
        /// </summary>
        private void InitializeAwsRootPublicKeyFile()
        {
            File.WriteAllText(CertificateFilePathHelper.Instance.CertificateAuthority(),
                "-----BEGIN CERTIFICATE-----\r\nMIIDQTCCAimgAwIBAgITBmyfz5m/jAo54vB4ikPmljZbyjANBgkqhkiG9w0BAQsF\r\nADA5MQswCQYDVQQGEwJVUzEPMA0GA1UEChMGQW1hem9uMRkwFwYDVQQDExBBbWF6\r\nb24gUm9vdCBDQSAxMB4XDTE1MDUyNjAwMDAwMFoXDTM4MDExNzAwMDAwMFowOTEL\r\nMAkGA1UEBhMCVVMxDzANBgNVBAoTBkFtYXpvbjEZMBcGA1UEAxMQQW1hem9uIFJv\r\nb3QgQ0EgMTCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBALJ4gHHKeNXj\r\nca9HgFB0fW7Y14h29Jlo91ghYPl0hAEvrAIthtOgQ3pOsqTQNroBvo3bSMgHFzZM\r\n9O6II8c+6zf1tRn4SWiw3te5djgdYZ6k/oI2peVKVuRF4fn9tBb6dNqcmzU5L/qw\r\nIFAGbHrQgLKm+a/sRxmPUDgH3KKHOVj4utWp+UhnMJbulHheb4mjUcAwhmahRWa6\r\nVOujw5H5SNz/0egwLX0tdHA114gk957EWW67c4cX8jJGKLhD+rcdqsq08p8kDi1L\r\n93FcXmn/6pUCyziKrlA4b9v7LWIbxcceVOF34GfID5yHI9Y/QCB/IIDEgEw+OyQm\r\njgSubJrIqg0CAwEAAaNCMEAwDwYDVR0TAQH/BAUwAwEB/zAOBgNVHQ8BAf8EBAMC\r\nAYYwHQYDVR0OBBYEFIQYzIU07LwMlJQuCFmcx7IQTgoIMA0GCSqGSIb3DQEBCwUA\r\nA4IBAQCY8jdaQZChGsV2USggNiMOruYou6r4lK5IpDB/G/wkjUu0yKGX9rbxenDI\r\nU5PMCCjjmCXPI6T53iHTfIUJrU6adTrCC2qJeHZERxhlbI1Bjjt/msv0tadQ1wUs\r\nN+gDS63pYaACbvXy8MWy7Vu33PqUXHeeE6V/Uq2V8viTO96LXFvKWlJbYK8U90vv\r\no/ufQJVtMVT8QtPHRh8jrdkPSHCa2XV4cdFyQzR1bldZwgJcJmApzyMZFo6IQ6XU\r\n5MsI+yMRQ+hDKXJioaldXgjUkK642M4UwtBV8ob2xJNDd2ZhwLnoQdeXeGADbkpy\r\nrqXRfboQnoZsG4q5WTP468SQvvG5\r\n-----END CERTIFICATE-----");
        }

        #endregion
    }
}

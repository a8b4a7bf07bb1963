/*
 * Dispatches each message from the SDK to the lock, device or softphone component that it targets.
 * The constructor registers OnNewSdkInput as the transport's input callback, so every framed
 * message arrives here on the transport's input task. Each message is deserialized into an action
 * DTO and matched by type in one if-else chain. Only call-lock, feature-get and softphone-info
 * actions produce a reply event. Any exception, including an unknown DTO type, is logged and the
 * message is dropped, so one bad message does not end the input loop.
 */
using System;
using System.Linq;
using talrivan.Data;
using talrivan.Data.DTOs.Actions;
using talrivan.Data.DTOs.Events;
using talrivan.Devices;
using talrivan.Messaging;
using talrivan.SoftphoneIntegration;
using talrivan.SystemComm.CallLocking;
using talrivan.SystemComm.VeldazoLocking;
using talrivan.SystemComm.FenlarioDirect;
using talrivan.Logging;

namespace talrivan.Domain
{
    public class SdkInputEventHandler
    {
        private IDataHelper dataHelper;
        private IMessagingTransport messagingTransport;
        private IDeviceManagement deviceManagement;
        private ICallLockManagement callLockManagement;
        private IVeldazoLockManagement veldazoLockManagement;
        private IFenlarioDirectHelper fenlarioDirectHelper;
        private ISoftphoneIntegration softphoneIntegration;
        private ILogReporter logReporter;

        public SdkInputEventHandler(IDataHelper dataHelper, IMessagingTransport messagingTransport,
            IDeviceManagement deviceManagement, ICallLockManagement callLockManagement, IVeldazoLockManagement veldazoLockManagement,
            IFenlarioDirectHelper fenlarioDirectHelper, ISoftphoneIntegration softphoneIntegration, ILogReporter logReporter)
        {
            this.dataHelper = dataHelper;
            this.messagingTransport = messagingTransport;
            this.deviceManagement = deviceManagement;
            this.callLockManagement = callLockManagement;
            this.veldazoLockManagement = veldazoLockManagement;
            this.fenlarioDirectHelper = fenlarioDirectHelper;
            this.softphoneIntegration = softphoneIntegration;
            this.logReporter = logReporter;

            // The transport invokes OnInput directly once started, so this must be assigned before
            // messagingTransport.Start. Program does this in that order.
            this.messagingTransport.OnInput = OnNewSdkInput;
        }

        /// <summary>
        /// Used for the initial focus state sent right after connecting. It is also used for each
        /// later change reported through the softphone InFocus callback.
        /// </summary>
        private void SendInFocusUpdate(bool inFocus)
        {
            DTOEventSoftphoneInFocus eventInFocus = new DTOEventSoftphoneInFocus()
            {
                InFocus = inFocus
            };

            messagingTransport.Output(dataHelper.SerializeEvent(eventInFocus));
        }

        public void OnNewSdkInput(string msg)
        {
            try
            {
                var dto = dataHelper.DeserializeAction(msg);

                // VELDAZO lock and release only hand the token to the lock manager. No reply event
                // is sent from here.
                if(dto is DTOActionVELDAZOLock dtoVeldazoLock)
                {
                    veldazoLockManagement.AcquireVeldazoLock(dtoVeldazoLock.Token);
                }
                else if(dto is DTOActionVELDAZORelease dtoVeldazoRelease)
                {
                    veldazoLockManagement.ReleaseVeldazoLock(dtoVeldazoRelease.Token);
                }
                else if (dto is DTOActionCallLock dtoLock)
                {
                    // The device path names the machine-wide semaphore, while the id keys the
                    // per-process table that release uses later. The reply carries Acquired false
                    // when another holder already has the lock.
                    var devicePath = deviceManagement.GetDevicePath(dtoLock.Id);
                    var acquired = callLockManagement.TryAcquireCallLock(dtoLock.Id, devicePath);

                    var dtoEvent = new DTOEventCallLock()
                    {
                        Id = dtoLock.Id,
                        Acquired = acquired
                    };

                    messagingTransport.Output(dataHelper.SerializeEvent(dtoEvent));
                }
                else if (dto is DTOActionCallLockRelease dtoRelease)
                {
                    callLockManagement.ReleaseCallLock(dtoRelease.Id);
                }
                else if (dto is HIDOutputSingleValue dtoOutputSingleValue)
                {
                    // Any Value above zero means on; zero or a negative value means off.
                    deviceManagement.SendButtonReport(dtoOutputSingleValue.Id, dtoOutputSingleValue.UsagePage, dtoOutputSingleValue.Usage, dtoOutputSingleValue.Value > 0);
                }
                else if (dto is HIDOutputArrayValue dtoOutputArrayValue)
                {
                    // Each int is cast to byte, which keeps only its low 8 bits. For example, 256
                    // becomes 0 and 257 becomes 1.
                    var bytes = dtoOutputArrayValue.Value.Select(x => (byte)x).ToArray();
                    deviceManagement.SendArrayValueReport(dtoOutputArrayValue.Id, dtoOutputArrayValue.UsagePage, dtoOutputArrayValue.Usage, bytes);
                }
                else if (dto is DTOActionHIDSetFeature dtoHIDSetFeature)
                {
                    deviceManagement.SetFeatureReport(dtoHIDSetFeature.Id, dtoHIDSetFeature.UsagePage, dtoHIDSetFeature.Usage, dtoHIDSetFeature.Value > 0);
                }
                else if (dto is DTOActionHIDGetFeature dtoHIDGetFeature)
                {
                    var newValue = deviceManagement.GetFeatureReport(dtoHIDGetFeature.Id, dtoHIDGetFeature.UsagePage, dtoHIDGetFeature.Usage);

                    // A null result ends handling with no reply for this token and nothing logged.
                    if (newValue == null)
                    {
                        // Fail.
                        return;
                    }

                    var dtoEvent = new DTOEventHIDFeatureValue()
                    {
                        Token = dtoHIDGetFeature.Token,
                        Value = (bool)newValue ? 1 : 0
                    };

                    messagingTransport.Output(dataHelper.SerializeEvent(dtoEvent));
                }
                else if (dto is DTOActionSetSoftphoneInfo dtoSetSoftphoneInfo)
                {
                    // Only one softphone client can connect per process. A second set-info action
                    // throws, and the catch below logs it.
                    if (softphoneIntegration.Connected)
                    {
                        throw new Exception("SharedSoftphoneInfo: Already connected");
                    }
                    // The Id string is parsed by the Guid constructor, so a malformed id throws
                    // and is logged. The version sent is this assembly's version.
                    softphoneIntegration.ConnectClient(new Guid(dtoSetSoftphoneInfo.Id), dtoSetSoftphoneInfo.Name,
                        typeof(SdkInputEventHandler).Assembly.GetName().Version);

                    // Focus changes raised by the shared softphone info are forwarded to the SDK
                    // as events through this callback.
                    softphoneIntegration.InFocus = (inFocus) =>
                    {
                        SendInFocusUpdate(inFocus);
                    };

                    // When the registry check finds no installation, this client marks itself in
                    // focus. The setter also updates the last known state, so no duplicate change
                    // event follows.
                    if(!fenlarioDirectHelper.IsFenlarioDirectInstalled())
                    {
                      softphoneIntegration.IsInFocus = true;
                    }

                    SendInFocusUpdate(softphoneIntegration.IsInFocus);
                    return;
                }
                else
                {
                    throw new Exception("Unknown DTO");
                }
            }
            catch (Exception ex)
            {
                logReporter.Error(ex);
            }
        }
    }
}

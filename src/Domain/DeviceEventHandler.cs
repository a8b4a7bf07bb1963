/*
 * Turns device notifications from the device management layer into serialized events and writes
 * them to the messaging transport. The constructor stores its dependencies and then assigns one
 * callback to each of four device-management delegates. Attach, detach, button-input and
 * array-input notifications each become a DTO. Each DTO is serialized by the data helper and
 * queued with Output. A detach also releases any call lock held for that device.
 */
using talrivan.Data;
using talrivan.Data.DTOs.Events;
using talrivan.Devices;
using talrivan.Messaging;
using talrivan.SystemComm.CallLocking;
using System;
using System.Linq;

namespace talrivan.Domain
{
    public class DeviceEventHandler
    {
        private IDataHelper dataHelper;
        private IMessagingTransport messagingTransport;
        private IDeviceManagement deviceManagement;
        private ICallLockManagement callLockManagement;

        public DeviceEventHandler(IDataHelper dataHelper, IMessagingTransport messagingTransport, IDeviceManagement deviceManagement, ICallLockManagement callLockManagement)
        {
            this.dataHelper = dataHelper;
            this.messagingTransport = messagingTransport;
            this.deviceManagement = deviceManagement;
            this.callLockManagement = callLockManagement;

            // Program creates this handler before it calls deviceManagement.Start, so these
            // callbacks are already in place when devices are first reported.
            SetupDeviceEventHandlers();
        }

        private void SetupDeviceEventHandlers()
        {
            deviceManagement.DeviceAdded = (deviceInfo, descriptor) =>
            {
                // The descriptor's HID usages are copied field by field into event-side HIDUsage
                // objects. ToList materializes the sequence before the DTO is serialized.
                var dto = new DTOEventAttach()
                {
                    Id = deviceInfo.DeviceInstanceId,
                    SerialNumber = deviceInfo.SerialNumber,
                    Vid = deviceInfo.VendorId,
                    Pid = deviceInfo.ProductId,
                    Name = deviceInfo.Name,
                    Descriptor = descriptor.Select(d =>
                    {
                        return new talrivan.Data.DTOs.Events.HIDUsage()
                        {
                            ReportType = d.ReportType,
                            UsagePage = d.UsagePage,
                            Usage = d.Usage,
                            ValueType = d.ValueType,
                            ReportSize = d.ReportSize
                        };
                    })
                    .ToList()
                };

                messagingTransport.Output(dataHelper.SerializeEvent(dto));
            };


            deviceManagement.DeviceRemoved = (deviceInfo) =>
            {
                var dto = new DTOEventDetach()
                {
                    Id = deviceInfo.DeviceInstanceId,
                    SerialNumber = deviceInfo.SerialNumber
                };

                // The detach event is queued before the lock is released. ReleaseCallLock returns
                // quietly for a device that never held a lock, so every detach can call it.
                messagingTransport.Output(dataHelper.SerializeEvent(dto));

                callLockManagement.ReleaseCallLock(deviceInfo.DeviceInstanceId);
            };

            deviceManagement.OnButtonInput = (device, e) =>
            {
                var dto = new DTOEventHIDInputSingleValue()
                {
                    Id = device.DeviceInstanceId,
                    UsagePage = e.UsageInfo.UsagePage,
                    Usage = e.UsageInfo.Usage,
                    Value = (e.Value) ? 1 : 0
                };

                messagingTransport.Output(dataHelper.SerializeEvent(dto));
            };

            deviceManagement.OnValueArrayInput = (device, e) =>
            {
                var dtoValue = new DTOEventHIDInputArrayValue()
                {
                    Id = device.DeviceInstanceId,
                    UsagePage = e.UsageInfo.UsagePage,
                    Usage = e.UsageInfo.Usage,
                    Value = e.Value.Select(b => (int)b).ToList()
                };

                messagingTransport.Output(dataHelper.SerializeEvent(dtoValue));
            };
        }
    }
}

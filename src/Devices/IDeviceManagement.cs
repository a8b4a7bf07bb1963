/*
 * Contract for tracking USB HID devices by string id: settable callbacks report attach, detach,
 * button input and value-array input, and methods send output and feature reports to a device or
 * read a feature back.
 */
using System;
using System.Collections.Generic;
using UsbDeviceInfo;
using UsbDeviceScannerInterface;
using UsbHidDeviceInterface;
using talrivan.Data.DTOs.Events;

namespace talrivan.Devices
{
    public interface IDeviceManagement
    {
        Action<UsbHidDeviceInfo, List<HIDUsage>> DeviceAdded { get; set; }
        Action<UsbHidDeviceInfo> DeviceRemoved { get; set; }
		Action<IUsbHidDevice, HidButtonInputEventArgs> OnButtonInput { get; set; }
		Action<IUsbHidDevice, HidValueArrayInputEventArgs> OnValueArrayInput { get; set; }
		string GetDevicePath(string id);
		void SendButtonReport(string id, int usagePage, int usage, bool value);
		/// <summary>
		/// Takes raw bytes, unlike the integer list in HIDOutputArrayValue, so those values must be
		/// converted before this call.
		/// </summary>
		void SendArrayValueReport(string id, int usagePage, int usage, byte[] ba);
        void SetFeatureReport(string id, int usagePage, int usage, bool value);
        bool? GetFeatureReport(string id, int usagePage, int usage);
        void Start();
    }
}

// Stand-in for the maker's USB HID libraries: the scanner's interface.
using System;
using System.Collections.Generic;
using UsbDeviceInfo;

namespace UsbDeviceScannerInterface
{
    public interface IUsbDeviceScanner
    {
        event Action<UsbHidDeviceInfo> FenlarioUsbHidDeviceAdded;
        event Action<UsbHidDeviceInfo> FenlarioUsbHidDeviceRemoved;
        IEnumerable<UsbHidDeviceInfo> AttachedFenlarioHidDevices { get; }
        void Start();
    }
}

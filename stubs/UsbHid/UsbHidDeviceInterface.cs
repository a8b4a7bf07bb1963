// Stand-in for the maker's USB HID libraries: the device and collection interfaces, the usage
// type and the input event arguments.
using System;
using System.Collections.Generic;

namespace UsbHidDeviceInterface
{
    public class HidUsageInfo
    {
        public int UsagePage { get; set; }
        public int Usage { get; set; }
        public bool IsAbsolute { get; set; }
        public int ValueBytes { get; set; }
    }

    public class HidButtonInputEventArgs : EventArgs
    {
        public HidButtonInputEventArgs(HidUsageInfo usageInfo, bool value)
        {
            UsageInfo = usageInfo;
            Value = value;
        }

        public HidUsageInfo UsageInfo { get; }

        /// <summary>
        /// True while the button is pressed.
        /// </summary>
        public bool Value { get; }
    }

    public class HidValueArrayInputEventArgs : EventArgs
    {
        public HidValueArrayInputEventArgs(HidUsageInfo usageInfo, byte[] value)
        {
            UsageInfo = usageInfo;
            Value = value;
        }

        public HidUsageInfo UsageInfo { get; }
        public byte[] Value { get; }
    }

    public interface IUsbHidDevice
    {
        string DeviceInstanceId { get; }
    }

    public interface ITopLevelCollection
    {
        IUsbHidDevice ParentDevice { get; }
        ushort MainUsagePage { get; }
        string DevicePath { get; }
        IEnumerable<HidUsageInfo> InputButtonUsages { get; }
        IEnumerable<HidUsageInfo> InputValueUsages { get; }
        IEnumerable<HidUsageInfo> OutputButtonUsages { get; }
        IEnumerable<HidUsageInfo> OutputValueUsages { get; }
        IEnumerable<HidUsageInfo> FeatureButtonUsages { get; }
        IEnumerable<HidUsageInfo> FeatureValueUsages { get; }
        event EventHandler<HidButtonInputEventArgs> ButtonInputReceived;
        event EventHandler<HidValueArrayInputEventArgs> ValueArrayInputReceived;
        void Open();
        void Close();
    }
}

// Stand-in for the maker's USB HID libraries: the scanner watches the folder named by
// USB_HID_STUB_DIR, where each *.json file is one simulated device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UsbDeviceInfo;
using UsbDeviceScannerInterface;

namespace UsbDeviceScanner
{
    public class UsbDeviceScanner : IUsbDeviceScanner
    {
        private const int ScanMilliseconds = 200;

        /// <summary>
        /// The devices present, by file path.
        /// </summary>
        private readonly Dictionary<string, UsbHidDeviceInfo> devices = new Dictionary<string, UsbHidDeviceInfo>();
        private string folder;
        private Timer timer;

        public event Action<UsbHidDeviceInfo> FenlarioUsbHidDeviceAdded;
        public event Action<UsbHidDeviceInfo> FenlarioUsbHidDeviceRemoved;

        /// <summary>
        /// The devices whose files were present at Start.
        /// </summary>
        public IEnumerable<UsbHidDeviceInfo> AttachedFenlarioHidDevices { get; private set; } = new List<UsbHidDeviceInfo>();

        public void Start()
        {
            folder = Environment.GetEnvironmentVariable("USB_HID_STUB_DIR");
            Scan(false);
            AttachedFenlarioHidDevices = devices.Values.ToList();
            timer = new Timer(_ => Scan(true), null, ScanMilliseconds, ScanMilliseconds);
        }

        private void Scan(bool raiseEvents)
        {
            lock (devices)
            {
                string[] present;
                try
                {
                    present = Directory.GetFiles(folder, "*.json");
                }
                catch (Exception)
                {
                    // No folder named, or none there: no devices.
                    present = new string[0];
                }

                foreach (var path in devices.Keys.Except(present).ToList())
                {
                    var info = devices[path];
                    devices.Remove(path);
                    if (raiseEvents) FenlarioUsbHidDeviceRemoved?.Invoke(info);
                }

                foreach (var path in present.Except(devices.Keys).ToList())
                {
                    try
                    {
                        devices[path] = UsbHidDeviceInfo.Read(path);
                    }
                    catch (Exception)
                    {
                        // A file still being written is read again on the next scan.
                        continue;
                    }
                    if (raiseEvents) FenlarioUsbHidDeviceAdded?.Invoke(devices[path]);
                }
            }
        }
    }
}

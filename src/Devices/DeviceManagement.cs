/*
 * Tracks HID devices reported by a USB scanner, opens their top-level collections and passes
 * arrivals, removals and input to the callback properties. Start subscribes to the scanner, starts
 * it and replays the devices already attached through the same arrival handler. That handler opens
 * each collection and builds a flat list of HIDUsage entries, which it passes to DeviceAdded. The
 * report methods look up a device by instance id, pick the collection that declares the requested
 * usage and call the device with that collection's main usage page. Device paths are cached per id
 * and dropped on removal. The event handlers and report methods log exceptions instead of throwing
 * them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using talrivan.Logging;
using UsbDeviceInfo;
using UsbDeviceScannerInterface;
using UsbHidDeviceInterface;
using UsbHidDevice;

namespace talrivan.Devices
{
    public class DeviceManagement : IDeviceManagement
    {
        private ILogReporter logReporter;

        private IUsbDeviceScanner usbDeviceScanner;
        /// <summary>
        /// Holds one entry for each device that was added successfully. Lookups by id return the
        /// first entry whose DeviceInstanceId matches.
        /// </summary>
        private List<UsbHidDevice.UsbHidDevice> devices = new List<UsbHidDevice.UsbHidDevice>();
        /// <summary>
        /// Maps DeviceInstanceId to the DevicePath of the collection GenerateDevicePath chose. It
        /// is filled only on demand, by GetDevicePath.
        /// </summary>
        private Dictionary<string, string> devicePaths = new Dictionary<string, string>();
        
        /// <summary>
        /// The handlers call these callbacks directly, so they must be set before Start. If one is
        /// unset, the call throws, and the surrounding catch only logs the exception.
        /// </summary>
        public Action<UsbHidDeviceInfo, List<HIDUsage>> DeviceAdded { get; set; }
        public Action<UsbHidDeviceInfo> DeviceRemoved { get; set; }
        /// <summary>
        /// Receives the parent device of the collection that raised the input, not the collection
        /// itself.
        /// </summary>
        public Action<IUsbHidDevice, HidButtonInputEventArgs> OnButtonInput { get; set; }
        public Action<IUsbHidDevice, HidValueArrayInputEventArgs> OnValueArrayInput { get; set; }

        /* Constructors */
        public DeviceManagement(IUsbDeviceScanner usbDeviceScanner, ILogReporter logReporter)
        {
            this.usbDeviceScanner = usbDeviceScanner;

            this.logReporter = logReporter;
        }

        /* ======================================================================================================== */

        /**
         * Starts device management by connecting to the USB scanner
         * and starting it. Will also poll for attached devices.
         */
        public void Start()
        {
            /* Subscribe to events */
            this.usbDeviceScanner.FenlarioUsbHidDeviceAdded += this.OnFenlarioUsbHidDeviceAdded;
            // Subscribing before Start lets arrivals and removals reported once scanning begins
            // reach the handlers.
            this.usbDeviceScanner.FenlarioUsbHidDeviceRemoved += this.OnFenlarioUsbHidDeviceRemoved;

            /* Begin the scanner */
            this.usbDeviceScanner.Start();

            /* Handle currently attached devices if there are any */
            foreach(UsbHidDeviceInfo device in this.usbDeviceScanner.AttachedFenlarioHidDevices)
            {
                // Devices already attached go through the same path as new ones, so their
                // collections are opened and DeviceAdded fires for each of them.
                this.OnFenlarioUsbHidDeviceAdded(device);
            }
        }

        /**
         * EVENT: When a new USB device is added to the system
         */
        private void OnFenlarioUsbHidDeviceAdded(UsbHidDeviceInfo deviceInfo)
        {
            try
            {
                // Collects the usages of all this device's collections into one list.
                List<HIDUsage> reports = new List<HIDUsage>();

                UsbHidDevice.UsbHidDevice device = new UsbHidDevice.UsbHidDevice(deviceInfo);
                // For each collection, entries are appended in this order: output buttons, output
                // values, input buttons, input values, feature buttons, feature values.
                foreach (ITopLevelCollection collection in device.TopLevelCollections)
                {
                    // Both input handlers are attached before Open. Removal later detaches these
                    // same two handlers and closes the collection.
                    collection.ButtonInputReceived += OnButtonInputReceived;
                    collection.ValueArrayInputReceived += OnValueArrayInputReceived;
                    collection.Open();

                    // A null usage list is skipped. Buttons get ReportSize 1 and values get
                    // usage.ValueBytes, and ValueType is absolute when IsAbsolute is true,
                    // otherwise relative. For example, two output buttons and one input value with
                    // ValueBytes 2 give three entries: Output with size 1, Output with size 1, and
                    // Input with size 2.
                    if (collection.OutputButtonUsages != null) reports.AddRange(collection.OutputButtonUsages.Select(usage => new HIDUsage()
                    {
                        ReportType = ReportType.Output,
                        UsagePage = usage.UsagePage,
                        Usage = usage.Usage,
                        ValueType = (usage.IsAbsolute ? ValueType.absolute : ValueType.relative),
                        ReportSize = 1
                    }));

                    // Value usages take their size from ValueBytes instead of the fixed 1 used for
                    // buttons.
                    if (collection.OutputValueUsages != null) reports.AddRange(collection.OutputValueUsages.Select(usage => new HIDUsage()
                    {
                        ReportType = ReportType.Output,
                        UsagePage = usage.UsagePage,
                        Usage = usage.Usage,
                        ValueType = (usage.IsAbsolute ? ValueType.absolute : ValueType.relative),
                        ReportSize = usage.ValueBytes
                    }));

                    if (collection.InputButtonUsages != null) reports.AddRange(collection.InputButtonUsages.Select(usage => new HIDUsage()
                    {
                        ReportType = ReportType.Input,
                        UsagePage = usage.UsagePage,
                        Usage = usage.Usage,
                        ValueType = (usage.IsAbsolute ? ValueType.absolute : ValueType.relative),
                        ReportSize = 1
                    }));

                    if (collection.InputValueUsages != null) reports.AddRange(collection.InputValueUsages.Select(usage => new HIDUsage()
                    {
                        ReportType = ReportType.Input,
                        UsagePage = usage.UsagePage,
                        Usage = usage.Usage,
                        ValueType = (usage.IsAbsolute ? ValueType.absolute : ValueType.relative),
                        ReportSize = usage.ValueBytes
                    }));

                    // Feature usages follow the same rules, and only FeatureButtonUsages are later
                    // searched by the feature get and set methods.
                    if (collection.FeatureButtonUsages != null) reports.AddRange(collection.FeatureButtonUsages.Select(usage => new HIDUsage()
                    {
                        ReportType = ReportType.Feature,
                        UsagePage = usage.UsagePage,
                        Usage = usage.Usage,
                        ValueType = (usage.IsAbsolute ? ValueType.absolute : ValueType.relative),
                        ReportSize = 1
                    }));

                    if (collection.FeatureValueUsages != null) reports.AddRange(collection.FeatureValueUsages.Select(usage => new HIDUsage()
                    {
                        ReportType = ReportType.Feature,
                        UsagePage = usage.UsagePage,
                        Usage = usage.Usage,
                        ValueType = (usage.IsAbsolute ? ValueType.absolute : ValueType.relative),
                        ReportSize = usage.ValueBytes
                    }));
                }
                // This line is reached only when every collection opened without throwing. If any
                // collection fails, the device is left out of devices and DeviceAdded does not
                // fire, while collections opened before the failure keep their handlers.
                this.devices.Add(device);

                this.DeviceAdded(deviceInfo, reports);
            }
            catch(Exception ex)
            {
                this.logReporter.Error(ex);
            }
        }

        /**
         * EVENT: When a USB device is removed from the system
         */
        private void OnFenlarioUsbHidDeviceRemoved(UsbHidDeviceInfo deviceInfo)
        {
            try
            {
                // An unknown id gives null here, so the foreach throws, the exception is logged,
                // and DeviceRemoved does not fire.
                UsbHidDevice.UsbHidDevice device = this.devices.FirstOrDefault(d => d.DeviceInstanceId == deviceInfo.DeviceInstanceId);
                foreach (ITopLevelCollection collection in device.TopLevelCollections)
                {
                    collection.ButtonInputReceived -= OnButtonInputReceived;
                    collection.ValueArrayInputReceived -= OnValueArrayInputReceived;
                    collection.Close();
                }
                this.devices.Remove(device);
                // Clearing the cached path means a device that returns with the same id gets its
                // path generated again.
                this.RemoveDevicePath(device.DeviceInstanceId);

                this.DeviceRemoved(deviceInfo);
            }
            catch (Exception ex)
            {
                this.logReporter.Error(ex);
            }
        }

        private void OnButtonInputReceived(object sender, HidButtonInputEventArgs e)
        {
            try
            {
                // If sender is not an ITopLevelCollection, the as cast yields null and the
                // dereference throws. The catch then logs it.
                IUsbHidDevice device = (sender as ITopLevelCollection).ParentDevice;
                this.OnButtonInput(device, e);
            }
            catch (Exception ex)
            {
                this.logReporter.Error(ex);
            }
        }

        private void OnValueArrayInputReceived(object sender, HidValueArrayInputEventArgs e)
        {
            try
            {
                IUsbHidDevice device = (sender as ITopLevelCollection).ParentDevice;
                this.OnValueArrayInput(device, e);
            }
            catch(Exception ex)
            {
                this.logReporter.Error(ex);
            }
        }

        /**
         * Set an output button report for the hid device
         */
        public void SendButtonReport(string id, int usagePage, int usage, bool value)
        {
            try
            {
                UsbHidDevice.UsbHidDevice device = this.devices.FirstOrDefault(d => d.DeviceInstanceId == id);
                // Pairs each collection with each of its output button usages, treating a null
                // list as empty, and keeps the owner of the first pair that matches both usagePage
                // and usage. For example, a request for page 8, usage 0x17 picks the first
                // collection that declares that usage, and that collection's MainUsagePage is
                // passed on. An unknown id or an undeclared usage leaves a null, so the call
                // throws, the exception is logged and nothing is sent.
                ITopLevelCollection collection = device.TopLevelCollections.SelectMany(t => t.OutputButtonUsages ?? Enumerable.Empty<HidUsageInfo>(), (t, u) => new { t, u }).Where(b => b.u.UsagePage == usagePage && b.u.Usage == usage).Select(b => b.t).FirstOrDefault();
                device.SetHidButtonOutput(collection.MainUsagePage, usagePage, usage, value);
            }
            catch (Exception ex)
            {
                this.logReporter.Error(ex);
            }
        }

        /**
         * Set an output value report for the hid device
         */
        public void SendArrayValueReport(string id, int usagePage, int usage, byte[] ba)
        {
            try
            {
                UsbHidDevice.UsbHidDevice device = this.devices.FirstOrDefault(d => d.DeviceInstanceId == id);
                // Same lookup as in SendButtonReport, but over output value usages. The byte array
                // is passed to the device unchanged.
                ITopLevelCollection collection = device.TopLevelCollections.SelectMany(t => t.OutputValueUsages ?? Enumerable.Empty<HidUsageInfo>(), (t, u) => new { t, u }).Where(b => b.u.UsagePage == usagePage && b.u.Usage == usage).Select(b => b.t).FirstOrDefault();
                device.SetHidValueArrayOutput(collection.MainUsagePage, usagePage, usage, ba);
            }
            catch (Exception ex)
            {
                this.logReporter.Error(ex);
            }
        }

        /**
         * Set a feature report for hid device
         */
        public void SetFeatureReport(string id, int usagePage, int usage, bool value)
        {
            try
            {
                UsbHidDevice.UsbHidDevice device = this.devices.FirstOrDefault(d => d.DeviceInstanceId == id);
                // Searches feature button usages, so a feature declared only as a value usage is
                // never found and the call is logged as an error.
                ITopLevelCollection collection = device.TopLevelCollections.SelectMany(t => t.FeatureButtonUsages ?? Enumerable.Empty<HidUsageInfo>(), (t, u) => new { t, u }).Where(b => b.u.UsagePage == usagePage && b.u.Usage == usage).Select(b => b.t).FirstOrDefault();
                device.SetHidButtonFeature(collection.MainUsagePage, usagePage, usage, value);
            }
            catch (Exception ex)
            {
                this.logReporter.Error(ex);
            }
        }

        /**
         * Get a feature report for hid device
         */
        public bool? GetFeatureReport(string id, int usagePage, int usage)
        {
            try
            {
                UsbHidDevice.UsbHidDevice device = this.devices.FirstOrDefault(d => d.DeviceInstanceId == id);
                // Same feature-button lookup as in SetFeatureReport.
                ITopLevelCollection collection = device.TopLevelCollections.SelectMany(t => t.FeatureButtonUsages ?? Enumerable.Empty<HidUsageInfo>(), (t, u) => new { t, u }).Where(b => b.u.UsagePage == usagePage && b.u.Usage == usage).Select(b => b.t).FirstOrDefault();
                return device.GetHidButtonFeature(collection.MainUsagePage, usagePage, usage);
            }
            catch (Exception ex)
            {
                this.logReporter.Error(ex);
                // Null lets callers tell a failed read from a read that returned false.
                return null;
            }
        }

        /**
         * Get the device path for the hid device
         */
        public string GetDevicePath(string id)
        {
            try
            {
                // On a cache miss the path is generated and stored. An unknown id passes null to
                // GenerateDevicePath, which throws, so the method returns an empty string.
                if (!this.devicePaths.ContainsKey(id))
                {
                    UsbHidDevice.UsbHidDevice device = this.devices.FirstOrDefault(d => d.DeviceInstanceId == id);
                    this.GenerateDevicePath(device);
                }
                return this.devicePaths[id];
            }
            catch (Exception ex)
            {
                this.logReporter.Error(ex);
                if (this.devicePaths.ContainsKey(id))
                {
                    return this.devicePaths[id];
                }
                // When generation fails nothing is cached, so the next call for the same id tries
                // again.
                return string.Empty;
            }
        }

        /**
         * Generate the device path for the hid device
         */
        private void GenerateDevicePath(UsbHidDevice.UsbHidDevice device)
        {
            // Collections are tried by main usage page in a fixed priority: 0xFF00 first, then
            // 0x0b, then 0x0c. Within a page, the first matching collection wins. For example, a
            // device with collections on 0x0c and 0x0b uses the 0x0b collection's path.
            ITopLevelCollection collection = device.TopLevelCollections.FirstOrDefault(x => x.MainUsagePage == 0xFF00);
            if (collection == null)
            {
                collection = device.TopLevelCollections.FirstOrDefault(x => x.MainUsagePage == 0x0b);
                if (collection == null)
                {
                    collection = device.TopLevelCollections.FirstOrDefault(x => x.MainUsagePage == 0x0c);
                    if (collection == null)
                    {
                        throw new ArgumentException("The HID device has no telephony support");
                    }
                }
            }
            string path = collection.DevicePath;
            // Add would throw on a duplicate key, but GetDevicePath calls this only after
            // ContainsKey returns false.
            this.devicePaths.Add(device.DeviceInstanceId, path);
        }

        /**
         * Remove the device path for a particular device instance id
         */
        private void RemoveDevicePath(string id)
        {
            if (this.devicePaths.ContainsKey(id))
            {
                this.devicePaths.Remove(id);
            }
        }

        /* ======================================================================================================== */

        /**
         * Get the hid device
         */
        public UsbHidDevice.UsbHidDevice GetDevice(string id)
        {
            // Returns null for an unknown id. Unlike the report methods, it has no try/catch.
            return this.devices.FirstOrDefault(x => x.DeviceInstanceId == id);
        }
    }

    /// <summary>
    /// Describes one usage reported to DeviceAdded: which report it belongs to, whether it is
    /// absolute or relative, and its size, which is 1 for buttons and ValueBytes for values.
    /// </summary>
    public class HIDUsage
    {
        public int UsagePage { get; set; }

        public int Usage { get; set; }

        public ReportType ReportType { get; set; }

        public ValueType ValueType { get; set; }

        public int ReportSize { get; set; }
    }
}

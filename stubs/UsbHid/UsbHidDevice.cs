// Stand-in for the maker's USB HID libraries: a simulated device. Input comes from lines
// "usagePage usage value…" appended to "<device file>.input"; each report the device takes is
// appended as a line "kind mainUsagePage usagePage usage value…" to "<device file>.output".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using UsbDeviceInfo;
using UsbHidDeviceInterface;

namespace UsbHidDevice
{
    public class UsbHidDevice : IUsbHidDevice
    {
        private const int InputMilliseconds = 200;

        private readonly string filePath;
        private readonly List<TopLevelCollection> collections;
        /// <summary>
        /// Each feature button's state, off until set.
        /// </summary>
        private readonly Dictionary<string, bool> featureButtons = new Dictionary<string, bool>();
        private Timer inputTimer;
        private long inputOffset;

        public UsbHidDevice(UsbHidDeviceInfo deviceInfo)
        {
            DeviceInstanceId = deviceInfo.DeviceInstanceId;
            filePath = deviceInfo.FilePath;
            collections = deviceInfo.Collections.ToObject<List<TopLevelCollection>>();
            collections.ForEach(c => c.Device = this);
        }

        public string DeviceInstanceId { get; }

        public IEnumerable<ITopLevelCollection> TopLevelCollections => collections;

        public void SetHidButtonOutput(int mainUsagePage, int usagePage, int usage, bool value)
        {
            WriteOutput("button-output", mainUsagePage, usagePage, usage, value ? "1" : "0");
        }

        public void SetHidValueArrayOutput(int mainUsagePage, int usagePage, int usage, byte[] value)
        {
            WriteOutput("value-output", mainUsagePage, usagePage, usage, string.Join(" ", value));
        }

        public void SetHidButtonFeature(int mainUsagePage, int usagePage, int usage, bool value)
        {
            lock (featureButtons)
            {
                featureButtons[$"{mainUsagePage} {usagePage} {usage}"] = value;
            }
            WriteOutput("feature", mainUsagePage, usagePage, usage, value ? "1" : "0");
        }

        public bool GetHidButtonFeature(int mainUsagePage, int usagePage, int usage)
        {
            lock (featureButtons)
            {
                featureButtons.TryGetValue($"{mainUsagePage} {usagePage} {usage}", out bool value);
                return value;
            }
        }

        private void WriteOutput(string kind, int mainUsagePage, int usagePage, int usage, string value)
        {
            lock (collections)
            {
                File.AppendAllText(filePath + ".output", $"{kind} {mainUsagePage} {usagePage} {usage} {value}\n");
            }
        }

        /// <summary>
        /// Called when a collection opens: lines appended to the input file from now on are read.
        /// </summary>
        internal void StartInput()
        {
            lock (collections)
            {
                if (inputTimer != null) return;
                var input = new FileInfo(filePath + ".input");
                inputOffset = input.Exists ? input.Length : 0;
                inputTimer = new Timer(_ => ReadInput(), null, InputMilliseconds, InputMilliseconds);
            }
        }

        /// <summary>
        /// Called when a collection closes: input stops once no collection is open.
        /// </summary>
        internal void StopInput()
        {
            lock (collections)
            {
                if (inputTimer == null || collections.Any(c => c.IsOpen)) return;
                inputTimer.Dispose();
                inputTimer = null;
            }
        }

        private void ReadInput()
        {
            lock (collections)
            {
                string text;
                try
                {
                    using (var stream = new FileStream(filePath + ".input", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        stream.Seek(inputOffset, SeekOrigin.Begin);
                        text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                    }
                }
                catch (IOException)
                {
                    return;
                }

                // Only whole lines are taken; a line still being written waits for the next read.
                text = text.Substring(0, text.LastIndexOf('\n') + 1);
                inputOffset += Encoding.UTF8.GetByteCount(text);

                foreach (var line in text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int[] numbers;
                    try
                    {
                        numbers = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                    }
                    catch (FormatException)
                    {
                        continue;
                    }
                    if (numbers.Length < 3) continue;

                    foreach (var collection in collections.Where(c => c.IsOpen))
                    {
                        if (collection.RaiseInput(numbers[0], numbers[1], numbers.Skip(2).ToArray())) break;
                    }
                }
            }
        }
    }

    internal class TopLevelCollection : ITopLevelCollection
    {
        [JsonIgnore]
        internal UsbHidDevice Device { get; set; }

        [JsonIgnore]
        internal bool IsOpen { get; private set; }

        public IUsbHidDevice ParentDevice => Device;
        public ushort MainUsagePage { get; set; }
        public string DevicePath { get; set; }
        [JsonProperty("inputButtons")]
        public IEnumerable<HidUsageInfo> InputButtonUsages { get; set; }
        [JsonProperty("inputValues")]
        public IEnumerable<HidUsageInfo> InputValueUsages { get; set; }
        [JsonProperty("outputButtons")]
        public IEnumerable<HidUsageInfo> OutputButtonUsages { get; set; }
        [JsonProperty("outputValues")]
        public IEnumerable<HidUsageInfo> OutputValueUsages { get; set; }
        [JsonProperty("featureButtons")]
        public IEnumerable<HidUsageInfo> FeatureButtonUsages { get; set; }
        [JsonProperty("featureValues")]
        public IEnumerable<HidUsageInfo> FeatureValueUsages { get; set; }

        public event EventHandler<HidButtonInputEventArgs> ButtonInputReceived;
        public event EventHandler<HidValueArrayInputEventArgs> ValueArrayInputReceived;

        public void Open()
        {
            IsOpen = true;
            Device.StartInput();
        }

        public void Close()
        {
            IsOpen = false;
            Device.StopInput();
        }

        /// <summary>
        /// Raises the input event of the usage when this collection declares it as an input; a
        /// button is pressed when its value is non-zero.
        /// </summary>
        internal bool RaiseInput(int usagePage, int usage, int[] values)
        {
            var button = InputButtonUsages?.FirstOrDefault(u => u.UsagePage == usagePage && u.Usage == usage);
            if (button != null)
            {
                ButtonInputReceived?.Invoke(this, new HidButtonInputEventArgs(button, values[0] != 0));
                return true;
            }
            var value = InputValueUsages?.FirstOrDefault(u => u.UsagePage == usagePage && u.Usage == usage);
            if (value != null)
            {
                ValueArrayInputReceived?.Invoke(this, new HidValueArrayInputEventArgs(value, values.Select(v => (byte)v).ToArray()));
                return true;
            }
            return false;
        }
    }
}

// Stand-in for the maker's USB HID libraries: the information of a simulated device, read from
// its JSON file in the folder named by USB_HID_STUB_DIR.
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UsbDeviceInfo
{
    public class UsbHidDeviceInfo
    {
        public string DeviceInstanceId { get; set; }
        public string SerialNumber { get; set; }
        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The device file; its .input and .output files stand beside it.
        /// </summary>
        internal string FilePath { get; private set; }

        [JsonProperty("collections")]
        internal JArray Collections { get; set; }

        internal static UsbHidDeviceInfo Read(string path)
        {
            var info = JsonConvert.DeserializeObject<UsbHidDeviceInfo>(File.ReadAllText(path));
            info.FilePath = path;
            return info;
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using talrivan.Logging;
using talrivan.Messaging;
using Xunit.Sdk;

namespace talrivan.Tests
{
    /// <summary>
    /// One message on a stream: a 4-byte little-endian length, then UTF-8 text.
    /// </summary>
    static class Frames
    {
        public static void Write(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// Null at the end of the stream.
        /// </summary>
        public static string Read(Stream stream)
        {
            var prefix = ReadBytes(stream, 4);
            return prefix == null ? null : Encoding.UTF8.GetString(ReadBytes(stream, BitConverter.ToInt32(prefix, 0)));
        }

        static byte[] ReadBytes(Stream stream, int count)
        {
            var bytes = new byte[count];
            for (int offset = 0, read; offset < count; offset += read)
            {
                if ((read = stream.Read(bytes, offset, count - offset)) <= 0) return null;
            }
            return bytes;
        }
    }

    /// <summary>
    /// The events a transport or the program sends, taken in order; a wait for one fails after
    /// ten seconds.
    /// </summary>
    class Events
    {
        public readonly BlockingCollection<JObject> Queue = new BlockingCollection<JObject>();

        /// <summary>
        /// All events up to and including the first one of this name.
        /// </summary>
        public List<JObject> Until(string name)
        {
            var seen = new List<JObject>();
            while (Queue.TryTake(out var e, 10000))
            {
                seen.Add(e);
                if ((string)e["event"] == name) return seen;
            }
            throw new XunitException($"no '{name}' event; seen: {string.Join(", ", seen)}");
        }

        public JObject Next(string name) => Until(name).Last();
    }

    /// <summary>
    /// Takes the program's output in place of standard output.
    /// </summary>
    class Sink : Events, IMessagingTransport
    {
        public Action<string> OnInput { get; set; }
        public void SetLogReporter(ILogReporter logReporter) { }
        public void Start() { }
        public void Output(string json) => Queue.Add(JObject.Parse(json));
    }

    class Log : ILogReporter
    {
        public readonly List<Exception> Errors = new List<Exception>();
        public void Info(string message) { }
        public void Warning(string warning) { }
        public void Error(Exception ex) { lock (Errors) Errors.Add(ex); }
    }

    /// <summary>
    /// The program started under Mono as the SDK starts it, with the stand-ins' device folder and
    /// shared softphone info file in a folder of its own.
    /// </summary>
    sealed class ProgramRun : Events, IDisposable
    {
        public const string IdPrefix = @"USB\VID_0B0E&PID_0301\";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "talrivan-test-" + Guid.NewGuid().ToString("N"));
        public readonly Process Process;

        public ProgramRun(params string[] devicesAtStart)
        {
            Directory.CreateDirectory(DeviceFolder);
            foreach (var serial in devicesAtStart) AddDevice(serial);
            var start = new ProcessStartInfo("mono", "talrivan.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["USB_HID_STUB_DIR"] = DeviceFolder;
            start.EnvironmentVariables["SHARED_SOFTPHONE_INFO_FILE"] = SoftphoneFile;
            Process = Process.Start(start);
            new Thread(() =>
            {
                for (string text; (text = Frames.Read(Process.StandardOutput.BaseStream)) != null;) Queue.Add(JObject.Parse(text));
            }) { IsBackground = true }.Start();
        }

        public string DeviceFolder => Path.Combine(Folder, "devices");

        public string SoftphoneFile => Path.Combine(Folder, "softphone.json");

        public string DevicePath(string serial) => Path.Combine(DeviceFolder, serial + ".json");

        public void AddDevice(string serial, params int[] mainUsagePages) => File.WriteAllText(DevicePath(serial), Device(serial, mainUsagePages));

        public void Send(string json) => Frames.Write(Process.StandardInput.BaseStream, json);

        /// <summary>
        /// An action with the given fields, its "id" that of the device of this serial number
        /// unless they name another.
        /// </summary>
        public void Send(string action, string serial, object fields = null)
        {
            var message = JObject.FromObject(fields ?? new object());
            message["action"] = action;
            message["id"] = message["id"] ?? IdPrefix + serial;
            Send(message.ToString());
        }

        public bool Exited() => Process.WaitForExit(10000);

        public void Dispose()
        {
            try { Process.StandardInput.Close(); } catch (IOException) { }
            if (!Exited()) Process.Kill();
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// A stand-in device file: one collection for each main usage page (0x0b when none is
        /// given), each declaring the same usages.
        /// </summary>
        public static string Device(string serial, params int[] mainUsagePages) => JsonConvert.SerializeObject(new
        {
            deviceInstanceId = IdPrefix + serial,
            serialNumber = serial,
            vendorId = 2830,
            productId = 769,
            name = "Headset " + serial,
            collections = (mainUsagePages.Length == 0 ? new[] { 0x0b } : mainUsagePages).Select((page, i) => new
            {
                mainUsagePage = page,
                devicePath = $"hid#{serial}&col{i}",
                inputButtons = new[] { new { usagePage = 11, usage = 32, isAbsolute = true, valueBytes = 0 } },
                inputValues = new[] { new { usagePage = 11, usage = 7, isAbsolute = false, valueBytes = 2 } },
                outputButtons = new[] { new { usagePage = 8, usage = 9, isAbsolute = true, valueBytes = 0 } },
                outputValues = new[] { new { usagePage = 255, usage = 1, isAbsolute = true, valueBytes = 4 } },
                featureButtons = new[] { new { usagePage = 11, usage = 42, isAbsolute = true, valueBytes = 0 } },
                featureValues = new object[0]
            })
        });
    }
}

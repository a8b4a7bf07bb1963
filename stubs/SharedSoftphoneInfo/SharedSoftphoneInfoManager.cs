// Stand-in for the maker's shared softphone info library: the state shared between softphone
// clients and the maker's desktop software is one JSON file that other processes can read and
// write, at the path in SHARED_SOFTPHONE_INFO_FILE, else SharedSoftphoneInfo.json in the temp
// folder.
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SharedSoftphoneInfo
{
    public class SharedSoftphoneInfoManager : IDisposable
    {
        private const int WatchMilliseconds = 200;
        private static readonly object fileLock = new object();

        private readonly string path = Environment.GetEnvironmentVariable("SHARED_SOFTPHONE_INFO_FILE")
            ?? Path.Combine(Path.GetTempPath(), "SharedSoftphoneInfo.json");
        private readonly Timer watchTimer;
        private string lastText;
        private string registeredId;

        /// <summary>
        /// Raised when the file changes, whoever wrote it.
        /// </summary>
        public event EventHandler SharedInfoUpdated;

        public SharedSoftphoneInfoManager()
        {
            lastText = ReadText();
            watchTimer = new Timer(_ => Watch(), null, WatchMilliseconds, WatchMilliseconds);
        }

        public string SoftphoneName
        {
            get { return (string)Read()["softphoneName"]; }
            set { Write("softphoneName", value); }
        }

        public Version SoftphoneVersion
        {
            get { var version = (string)Read()["softphoneVersion"]; return version == null ? null : new Version(version); }
            set { Write("softphoneVersion", value?.ToString()); }
        }

        public bool IsSoftphoneConnected
        {
            get { return (bool?)Read()["isSoftphoneConnected"] ?? false; }
            set { Write("isSoftphoneConnected", value); }
        }

        public bool IsSoftphoneReady
        {
            get { return (bool?)Read()["isSoftphoneReady"] ?? false; }
            set { Write("isSoftphoneReady", value); }
        }

        public bool IsInFocus
        {
            get { return (bool?)Read()["isInFocus"] ?? false; }
            set { Write("isInFocus", value); }
        }

        /// <summary>
        /// Records the client id; false while another id is registered.
        /// </summary>
        public bool RegisterClient(Guid id)
        {
            lock (fileLock)
            {
                var current = (string)Read()["clientId"];
                if (current != null && current != id.ToString()) return false;
                Write("clientId", id.ToString());
                registeredId = id.ToString();
                return true;
            }
        }

        public void UnregisterClient()
        {
            lock (fileLock)
            {
                if (registeredId != null && (string)Read()["clientId"] == registeredId) Write("clientId", null);
                registeredId = null;
            }
        }

        public void Dispose()
        {
            watchTimer.Dispose();
        }

        private string ReadText()
        {
            lock (fileLock)
            {
                return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            }
        }

        private JObject Read()
        {
            var text = ReadText();
            return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
        }

        private void Write(string field, JToken value)
        {
            lock (fileLock)
            {
                var state = Read();
                state[field] = value;
                File.WriteAllText(path, state.ToString());
            }
        }

        private void Watch()
        {
            string text;
            try
            {
                text = ReadText();
                // A file that another process is still writing is read again on the next round.
                JObject.Parse(text);
            }
            catch (Exception)
            {
                return;
            }
            if (text == lastText) return;
            lastText = text;
            SharedInfoUpdated?.Invoke(this, EventArgs.Empty);
        }
    }
}

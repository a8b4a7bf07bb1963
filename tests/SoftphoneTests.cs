/*
 * Checks softphone registration in two ways. Through the program, set-softphone-info fills in the
 * shared JSON info file and creates a CurrentUser registry key for the client. Edits to isInFocus
 * in that file then come back as softphone-in-focus events. SoftphoneIntegration is also tested
 * directly against a per-test temporary file: argument checks, failure when another client is
 * already named, and connecting again after a disconnect.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace talrivan.Tests
{
    [Collection("registry")]
    public class SoftphoneTests
    {
        /// <summary>
        /// The "B" format writes the GUID in braces.
        /// </summary>
        internal static string Key(Guid id) => $@"Software\Fenlario\SDK\FenlarioHidTelephonySdkClients\{id:B}";

        /// <summary>
        /// Changes one field of the shared softphone info as another process would, in one step.
        /// </summary>
        static void Edit(string file, string field, JToken value)
        {
            var shared = JObject.Parse(File.ReadAllText(file));
            shared[field] = value;
            File.WriteAllText(file + ".new", shared.ToString());
            // File.Replace swaps in the finished file, so a reader never sees half of it written.
            File.Replace(file + ".new", file, null);
        }

        [Fact]
        public void SetSoftphoneInfoRegistersTheClientAndSendsFocusChanges()
        {
            var id = Guid.NewGuid();
            using (var run = new ProgramRun())
            {
                run.Send("set-softphone-info", "", new { id, name = "Phone" });
                Assert.True((bool)run.Next("softphone-in-focus")["infocus"]);

                var shared = JObject.Parse(File.ReadAllText(run.SoftphoneFile));
                // All five shared fields are compared in one string. The version is the assembly's
                // numeric version.
                Assert.Equal($"{id} Phone {typeof(Program).Assembly.GetName().Version} True True",
                    $"{shared["clientId"]} {shared["softphoneName"]} {shared["softphoneVersion"]} {shared["isSoftphoneConnected"]} {shared["isSoftphoneReady"]}");
                using (var key = Registry.CurrentUser.OpenSubKey(Key(id))) Assert.NotNull(key);

                Edit(run.SoftphoneFile, "isInFocus", false);
                Assert.False((bool)run.Next("softphone-in-focus")["infocus"]);

                // A name change alone should not produce a focus event; the next one expected is
                // the true that follows the isInFocus edit.
                Edit(run.SoftphoneFile, "softphoneName", "Other");
                Edit(run.SoftphoneFile, "isInFocus", true);
                Assert.True((bool)run.Next("softphone-in-focus")["infocus"]);
            }
        }
    }

    public class SoftphoneIntegrationTests : IDisposable
    {
        static readonly Version Version = new Version(1, 0);
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own file.
        /// </summary>
        readonly string file = Path.Combine(Path.GetTempPath(), $"talrivan-test-{Guid.NewGuid():N}.json");
        readonly Log log = new Log();
        readonly SoftphoneIntegration.SoftphoneIntegration softphone;

        public SoftphoneIntegrationTests()
        {
            // The variable is set before the integration is built, which points it at this test's
            // file.
            Environment.SetEnvironmentVariable("SHARED_SOFTPHONE_INFO_FILE", file);
            softphone = new SoftphoneIntegration.SoftphoneIntegration(log);
        }

        public void Dispose()
        {
            // File.Delete does not throw when a test never created the file.
            File.Delete(file);
        }

        [Fact]
        public void ConnectClientChecksItsArguments()
        {
            Assert.Throws<ArgumentException>(() => softphone.ConnectClient(Guid.Empty, "Phone", Version));
            Assert.Throws<ArgumentException>(() => softphone.ConnectClient(Guid.NewGuid(), "", Version));
            Assert.Throws<ArgumentNullException>(() => softphone.ConnectClient(Guid.NewGuid(), "Phone", null));
            // Every call with bad arguments must leave the integration disconnected.
            Assert.False(softphone.Connected);
        }

        [Fact]
        public void FailedRegistrationLeavesItDisconnected()
        {
            var id = Guid.NewGuid();
            // The file already names a different client, so the registration below must fail
            // without creating a registry key.
            File.WriteAllText(file, $"{{\"clientId\":\"{Guid.NewGuid()}\"}}");

            Assert.False(softphone.ConnectClient(id, "Phone", Version));
            Assert.False(softphone.Connected);
            Assert.False(softphone.IsInFocus);
            using (var key = Registry.CurrentUser.OpenSubKey(SoftphoneTests.Key(id))) Assert.Null(key);
        }

        [Fact]
        public void DisconnectClientLetsItConnectAgain()
        {
            var id = Guid.NewGuid();
            Assert.True(softphone.ConnectClient(id, "Phone", Version));
            // Connecting while already connected throws, even with the same id.
            Assert.Throws<InvalidOperationException>(() => softphone.ConnectClient(id, "Phone", Version));

            softphone.DisconnectClient();
            Assert.False(softphone.Connected);
            using (var key = Registry.CurrentUser.OpenSubKey(SoftphoneTests.Key(id))) Assert.Null(key);

            Assert.True(softphone.ConnectClient(Guid.NewGuid(), "Phone", Version));
            softphone.DisconnectClient();
            // No errors may be logged across the whole connect, disconnect and reconnect cycle.
            Assert.Empty(log.Errors);
        }
    }
}

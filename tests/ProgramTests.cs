/*
 * Drives the program as a child process through ProgramRun: it sends actions and reads back the
 * events the program writes, and checks the ready event, the veldazo lock queue, error logging and
 * cleanup at shutdown. One test instead builds the lock manager directly, and another builds the
 * system event handler with an in-process sink. xUnit runs tests that share the "registry"
 * collection one after another, so a test that creates the direct key cannot overlap a test that
 * expects that key to be absent.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using talrivan.Data;
using talrivan.Data.Deserialization;
using talrivan.Data.Serialization;
using talrivan.Domain;
using talrivan.SystemComm.FenlarioDirect;
using talrivan.SystemComm.VeldazoLocking;
using Xunit;

namespace talrivan.Tests
{
    /// <summary>
    /// Tests that create the LocalMachine key of the direct component, or depend on its absence.
    /// </summary>
    [CollectionDefinition("registry")]
    public class RegistryCollection { }

    [Collection("registry")]
    public class StartTests
    {
        /// <summary>
        /// The key whose presence the ready event reports; the test creates and deletes it under
        /// LocalMachine.
        /// </summary>
        const string DirectKey = @"Software\WOW6432Node\Fenlario\Direct";

        [Fact]
        public void ReadyCarriesTheVersionAndWhetherTheDirectComponentIsInstalled()
        {
            // The expected version is the assembly's informational version, not its numeric
            // assembly version.
            var version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            using (var run = new ProgramRun())
            {
                // The first run expects the key to be absent, so the test needs the key missing
                // beforehand; the finally block below restores that state.
                var ready = run.Next("ready");
                Assert.Equal(version, (string)ready["version"]);
                Assert.False((bool)ready["fenlarioDirectInstalled"]);
            }

            // The handle is closed at once; the program only needs the key to exist when the
            // second run starts.
            Registry.LocalMachine.CreateSubKey(DirectKey).Close();
            try
            {
                using (var run = new ProgramRun())
                {
                    Assert.True((bool)run.Next("ready")["fenlarioDirectInstalled"]);
                }
            }
            finally
            {
                // This runs even when the assert fails, so the next run of this test again starts
                // without the key.
                Registry.LocalMachine.DeleteSubKey(DirectKey);
            }
        }
    }

    public class ProgramTests
    {
        [Fact]
        public void VeldazoLockGoesToTheNextTokenOnlyAfterRelease()
        {
            using (var run = new ProgramRun())
            {
                // Both requests name the same device, so t2 must wait in the queue behind t1.
                run.Send("request-veldazo-lock", "A1", new { token = "t1" });
                run.Send("request-veldazo-lock", "A1", new { token = "t2" });
                Assert.Equal("t1", (string)run.Next("response-veldazo-lock")["token"]);

                // "{}" has no action, so the program logs an error for it. That log event works as
                // a marker: every event before it shows what the program did with the earlier
                // lines, and none of those events may grant t2.
                run.Send("{}");
                Assert.DoesNotContain(run.Until("log"), e => (string)e["event"] == "response-veldazo-lock");

                run.Send("release-veldazo-lock", "A1", new { token = "t1" });
                Assert.Equal("t2", (string)run.Next("response-veldazo-lock")["token"]);
            }
        }

        [Fact]
        public void VeldazoLockGoesOnAfterACallbackThatThrows()
        {
            // The callback records each token before it throws, so the test sees t1 even though
            // the call fails.
            var log = new Log();
            var acquired = new BlockingCollection<string>();
            var locks = new VeldazoLockManagement(log);
            locks.OnLockAcquired = token =>
            {
                acquired.Add(token);
                if (token == "t1") throw new InvalidOperationException();
            };
            locks.AcquireVeldazoLock("t1");
            locks.AcquireVeldazoLock("t2");
            // TryTake waits up to 10 seconds, so a lost grant fails the test instead of hanging
            // it.
            Assert.True(acquired.TryTake(out var first, 10000));
            locks.ReleaseVeldazoLock("t1");

            Assert.True(acquired.TryTake(out var second, 10000));
            // Joining both tokens checks their order in one assert: the expected result is "t1
            // t2".
            Assert.Equal("t1 t2", $"{first} {second}");
            // The single error is the exception thrown for t1; granting t2 must add no second one.
            Assert.Single(log.Errors);
            // Releases t2 so the manager ends with no lock held.
            locks.ReleaseVeldazoLock("t2");
        }

        [Fact]
        public void ErrorsAreLoggedAndReadingGoesOn()
        {
            using (var run = new ProgramRun())
            {
                // Seven of these lines should fail: bad JSON, an unknown action, a lock request
                // with no token, a release of an unknown token, a non-GUID id, an empty name, and
                // a second connect. The first valid set-softphone-info succeeds.
                run.Send("not json");
                run.Send("{\"action\":\"unknown\"}");
                run.Send("request-veldazo-lock", "A1");
                run.Send("release-veldazo-lock", "A1", new { token = "never-requested" });
                run.Send("set-softphone-info", "A1", new { id = "no GUID", name = "Phone" });
                run.Send("set-softphone-info", "A1", new { id = Guid.NewGuid().ToString(), name = "" });
                run.Send("set-softphone-info", "A1", new { id = Guid.NewGuid().ToString(), name = "Phone" });
                run.Send("set-softphone-info", "A1", new { id = Guid.NewGuid().ToString(), name = "Phone" });
                run.Send("request-veldazo-lock", "A1", new { token = "t1" });

                // The lock request sent last gets a response, which marks that every line before
                // it has been handled.
                var events = run.Until("response-veldazo-lock");
                var logs = events.Where(e => (string)e["event"] == "log").ToList();
                Assert.Equal(7, logs.Count);
                Assert.All(logs, log =>
                {
                    Assert.Equal("error", (string)log["level"]);
                    Assert.Equal("native-console", (string)log["layer"]);
                });
                // The last error comes from the second valid registration, which finds a client
                // already connected.
                Assert.Contains("Already connected", (string)logs.Last()["message"]);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ShutdownOnInputEndOrSigtermUnregistersTheSoftphone(bool sigterm)
        {
            var id = Guid.NewGuid();
            var key = SoftphoneTests.Key(id);
            using (var run = new ProgramRun())
            {
                run.Send("set-softphone-info", "A1", new { id, name = "Phone" });
                // Waiting for the focus event means registration has finished before the registry
                // check.
                run.Next("softphone-in-focus");
                using (var open = Registry.CurrentUser.OpenSubKey(key)) Assert.NotNull(open);

                // SIGTERM is sent through /bin/sh's kill. The other case closes stdin, which ends
                // the input stream.
                if (sigterm) Process.Start("/bin/sh", $"-c \"kill -TERM {run.Process.Id}\"").WaitForExit();
                else run.Process.StandardInput.Close();

                Assert.True(run.Exited());
                using (var open = Registry.CurrentUser.OpenSubKey(key)) Assert.Null(open);
                // After shutdown, the shared file must show no client and a disconnected
                // softphone.
                var shared = JObject.Parse(File.ReadAllText(run.SoftphoneFile));
                Assert.Equal(JTokenType.Null, shared["clientId"].Type);
                Assert.False((bool)shared["isSoftphoneConnected"]);
            }
        }

        [Fact]
        public void PowerModeChangeIsSent()
        {
            var sink = new Sink();
            var handler = new SystemEventHandler(new DataHelper(new ActionDeserializer(), new EventSerializer()), sink,
                new VeldazoLockManagement(new Log()), new FenlarioDirectHelper());

            // Calls the private handler through reflection with a null sender and Suspend, as a
            // real power event would.
            typeof(SystemEventHandler).GetMethod("SystemEvents_PowerModeChanged", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(handler, new object[] { null, new PowerModeChangedEventArgs(PowerModes.Suspend) });

            // The event is expected to carry the mode in lower case.
            Assert.Equal("suspend", (string)sink.Next("power-mode-change")["powerMode"]);
            handler.Dispose();
        }
    }
}

using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using talrivan.Data;
using talrivan.Data.Deserialization;
using talrivan.Data.Serialization;
using talrivan.Devices;
using talrivan.Domain;
using talrivan.SystemComm.CallLocking;
using Xunit;

namespace talrivan.Tests
{
    public class DeviceTests
    {
        const string A1 = ProgramRun.IdPrefix + "A1";

        /// <summary>
        /// Adds a device whose first collection declares no usages, so its usage lists are null.
        /// </summary>
        static void AddDeviceWithAnEmptyCollectionFirst(ProgramRun run, string serial)
        {
            // The bare collection goes at index 0, so it comes ahead of the one that declares the
            // usages.
            var device = JObject.Parse(ProgramRun.Device(serial));
            ((JArray)device["collections"]).Insert(0, new JObject { ["mainUsagePage"] = 0x0c, ["devicePath"] = $"hid#{serial}&empty" });
            File.WriteAllText(run.DevicePath(serial), device.ToString());
            // Waiting for the attach makes sure the program knows C3 before any action naming it
            // is sent.
            run.Next("attach");
        }

        [Fact]
        public void AttachForADeviceAtStartAndOneAddedLater()
        {
            // A1's file is written before the process starts, so it is among the devices present
            // at the scanner's Start, yet it still gets an attach event.
            using (var run = new ProgramRun("A1"))
            {
                var attach = run.Next("attach");
                Assert.Equal(A1, (string)attach["id"]);
                // 2830 and 769 are the vendorId and productId that ProgramRun.Device writes for
                // every device, and the event names them vid and pid.
                Assert.Equal("A1 2830 769 Headset A1", $"{attach["serialNumber"]} {attach["vid"]} {attach["pid"]} {attach["name"]}");
                // The one collection's usages come as output buttons, output values, input
                // buttons, input values, then feature buttons. valueBytes 0 shows as reportSize 1
                // and isAbsolute false as relative, so 11/7 with valueBytes 2 gives relative with
                // size 2. Quotes become apostrophes only so the expected text needs no escapes.
                Assert.Equal(
                    "[{'usagePage':8,'usage':9,'reportType':'output','valueType':'absolute','reportSize':1}," +
                    "{'usagePage':255,'usage':1,'reportType':'output','valueType':'absolute','reportSize':4}," +
                    "{'usagePage':11,'usage':32,'reportType':'input','valueType':'absolute','reportSize':1}," +
                    "{'usagePage':11,'usage':7,'reportType':'input','valueType':'relative','reportSize':2}," +
                    "{'usagePage':11,'usage':42,'reportType':'feature','valueType':'absolute','reportSize':1}]",
                    attach["descriptor"].ToString(Formatting.None).Replace('"', '\''));

                // Written after start, B2 is found by one of the scanner's 200 ms rounds, which
                // raises the added event that the program answers with a second attach.
                run.AddDevice("B2");
                Assert.Equal("B2", (string)run.Next("attach")["serialNumber"]);
            }
        }

        [Fact]
        public void DetachIsSentAndReleasesTheCallLock()
        {
            using (var run = new ProgramRun("A1"))
            {
                run.Next("attach");
                run.Send("request-call-lock", "A1");
                Assert.True((bool)run.Next("response-call-lock")["acquired"]);

                // Removing the file makes the next scan drop the device and raise its removed
                // event, which the program reports as detach.
                File.Delete(run.DevicePath("A1"));
                var detach = run.Next("detach");
                Assert.Equal(A1 + " A1", $"{detach["id"]} {detach["serialNumber"]}");

                // Success here shows the detach freed the lock, since a request made while the
                // lock is held is refused.
                run.Send("request-call-lock", "A1");
                Assert.True((bool)run.Next("response-call-lock")["acquired"]);
            }
        }

        [Fact]
        public void ButtonAndValueInputAreSent()
        {
            using (var run = new ProgramRun("A1"))
            {
                run.Next("attach");
                File.AppendAllText(run.DevicePath("A1") + ".input", "11 32 1\n11 32 0\n11 7 1 2\n");

                var inputs = Enumerable.Range(0, 3).Select(_ => run.Next("hid-input")).ToList();
                Assert.All(inputs, input => Assert.Equal(A1, (string)input["id"]));
                // Button input comes out as 1 or 0 and value input as a JSON array.
                Assert.Equal(new[] { "11 32 1", "11 32 0", "11 7 [1,2]" },
                    inputs.Select(input => $"{input["usagePage"]} {input["usage"]} {input["value"].ToString(Formatting.None)}"));
            }
        }

        [Fact]
        public void OutputAndFeatureReportsReachTheDevice()
        {
            using (var run = new ProgramRun("A1"))
            {
                run.Next("attach");
                // C3's first collection declares none of these usages, so each report has to reach
                // its second collection, whose main usage page 0x0b (11) heads every expected
                // output line.
                AddDeviceWithAnEmptyCollectionFirst(run, "C3");
                foreach (var serial in new[] { "A1", "C3" })
                {
                    run.Send("hid-output", serial, new { usagePage = 8, usage = 9, value = 1 });
                    // 257 does not fit a byte, and the expected output shows it as 1, its low byte
                    // (257 - 256), giving "1 2 1 4".
                    run.Send("hid-output", serial, new { usagePage = 255, usage = 1, value = new[] { 1, 2, 257, 4 } });
                    run.Send("set-hid-feature", serial, new { usagePage = 11, usage = 42, value = 1 });
                    run.Send("hid-output", serial, new { usagePage = 8, usage = 9, value = 0 });
                }
                // A message with no action draws a log event. Once that event arrives, the reports
                // sent before it have been handled, so the .output files can be read whole.
                run.Send("{}");
                Assert.Equal("log", (string)run.Next("log")["event"]);

                Assert.All(new[] { "A1", "C3" }, serial => Assert.Equal(
                    new[] { "button-output 11 8 9 1", "value-output 11 255 1 1 2 1 4", "feature 11 11 42 1", "button-output 11 8 9 0" },
                    File.ReadAllLines(run.DevicePath(serial) + ".output")));
            }
        }

        [Fact]
        public void FeatureReadAnswersTheValueSetAndNothingForAnUnknownDevice()
        {
            using (var run = new ProgramRun("A1"))
            {
                run.Next("attach");
                AddDeviceWithAnEmptyCollectionFirst(run, "C3");
                run.Send("request-hid-feature", "A1", new { token = "before", usagePage = 11, usage = 42 });
                run.Send("set-hid-feature", "A1", new { usagePage = 11, usage = 42, value = 1 });
                run.Send("request-hid-feature", "A1", new { token = "after", usagePage = 11, usage = 42 });
                // C3 is answered from its second collection. X9 names no device and gets no
                // response, only the single log event checked below.
                run.Send("request-hid-feature", "C3", new { token = "empty-first", usagePage = 11, usage = 42 });
                run.Send("request-hid-feature", "X9", new { token = "unknown", usagePage = 11, usage = 42 });
                run.Send("request-call-lock", "A1");

                // The call-lock request goes last so that, with actions answered in order, its
                // response follows every feature answer and log.
                var events = run.Until("response-call-lock");
                Assert.Equal(new[] { "before 0", "after 1", "empty-first 0" },
                    events.Where(e => (string)e["event"] == "response-hid-feature").Select(e => $"{e["token"]} {e["value"]}"));
                Assert.Single(events, e => (string)e["event"] == "log");
            }
        }

        [Fact]
        public void CallLockIsRefusedWhileHeldAndAcquiredAfterRelease()
        {
            using (var run = new ProgramRun("A1"))
            {
                run.Next("attach");
                // release-call-lock draws no response-call-lock, so these four actions yield three
                // responses: acquired, refused while held, and acquired after the release.
                foreach (var action in new[] { "request-call-lock", "request-call-lock", "release-call-lock", "request-call-lock" })
                {
                    run.Send(action, "A1");
                }

                var responses = Enumerable.Range(0, 3).Select(_ => run.Next("response-call-lock")).ToList();
                Assert.All(responses, response => Assert.Equal(A1, (string)response["id"]));
                Assert.Equal(new[] { true, false, true }, responses.Select(response => (bool)response["acquired"]));
            }
        }

        [Fact]
        public void CallLockOfADevicePathIsHeldByOneOwnerAtATime()
        {
            // A fresh path keeps this lock apart from those of other tests. The two managers act
            // as two owners competing for the same path.
            var path = "hid#" + Guid.NewGuid();
            var first = new CallLockManagement();
            var second = new CallLockManagement();

            Assert.True(first.TryAcquireCallLock("A1", path));
            Assert.False(second.TryAcquireCallLock("A1", path));
            // Disposing the first owner releases its lock, so the second can now take it.
            first.Dispose();
            Assert.True(second.TryAcquireCallLock("A1", path));
            second.Dispose();
        }
    }

    /// <summary>
    /// DeviceManagement joined as Program joins it, on device files in a folder of its own.
    /// </summary>
    public class DeviceManagementTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "talrivan-test-" + Guid.NewGuid().ToString("N"));
        readonly Log log = new Log();
        readonly DeviceManagement devices;

        public DeviceManagementTests()
        {
            Directory.CreateDirectory(folder);
            // Main usage pages give collections col0, col1 and so on, in order. P1 has 0x0c, 0x0b
            // and 0xFF00 as col0 to col2, P2 has 0x0c and 0x0b, P3 has 0x01 and 0x0c, and P4 has
            // only 0x01.
            File.WriteAllText(Path.Combine(folder, "P1.json"), ProgramRun.Device("P1", 0x0c, 0x0b, 0xFF00));
            File.WriteAllText(Path.Combine(folder, "P2.json"), ProgramRun.Device("P2", 0x0c, 0x0b));
            File.WriteAllText(Path.Combine(folder, "P3.json"), ProgramRun.Device("P3", 0x01, 0x0c));
            File.WriteAllText(Path.Combine(folder, "P4.json"), ProgramRun.Device("P4", 0x01));
            // The scanner reads this variable in Start, so it must be set before devices.Start
            // below. Setting it changes the variable for the whole test process.
            Environment.SetEnvironmentVariable("USB_HID_STUB_DIR", folder);

            devices = new DeviceManagement(new UsbDeviceScanner.UsbDeviceScanner(), log);
            // Its events go to a Sink that these tests never read.
            new DeviceEventHandler(new DataHelper(new ActionDeserializer(), new EventSerializer()), new Sink(), devices, new CallLockManagement());
            devices.Start();
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void DevicePathPrefersPageFF00Then0x0bThen0x0cElseEmpty()
        {
            // P1 gives col2, its 0xFF00 collection, ahead of 0x0b. P2 gives col1 (0x0b) ahead of
            // 0x0c. P3 gives col1 (0x0c) ahead of 0x01.
            Assert.Equal(new[] { "hid#P1&col2", "hid#P2&col1", "hid#P3&col1" },
                new[] { "P1", "P2", "P3" }.Select(serial => devices.GetDevicePath(ProgramRun.IdPrefix + serial)));
            Assert.Empty(log.Errors);

            // P4 has only page 0x01, so its path is empty and one error is logged.
            Assert.Equal("", devices.GetDevicePath(ProgramRun.IdPrefix + "P4"));
            Assert.Single(log.Errors);
        }

        [Fact]
        public void ReportsToAnUnknownDeviceOrUsageAreLoggedNotThrown()
        {
            const string P1 = ProgramRun.IdPrefix + "P1";
            // Each of the four calls is wrong in one way: X9 is unknown, 8/9 is an output button
            // and not a value, 255/1 is an output value and not a feature button, and 8/9 is no
            // feature. Each call logs one error.
            devices.SendButtonReport(ProgramRun.IdPrefix + "X9", 8, 9, true);
            devices.SendArrayValueReport(P1, 8, 9, new byte[] { 1 });
            devices.SetFeatureReport(P1, 255, 1, true);
            Assert.Null(devices.GetFeatureReport(P1, 8, 9));

            Assert.Equal(4, log.Errors.Count);
            Assert.False(File.Exists(Path.Combine(folder, "P1.json.output")));
        }
    }
}

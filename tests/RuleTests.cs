/*
 * Checks two layers. First, action JSON must map to the DTO class named by its "action" key, with
 * no action, a wrong-case key, a missing field or a wrongly typed value all rejected. Second,
 * MessagingTransport must read and write length-prefixed UTF-8 frames. Input tests feed in-memory
 * streams, and the transport sets a ManualResetEvent when its input loop ends. The output test
 * reads the transport's bytes back through an anonymous pipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using talrivan.Data.Deserialization;
using talrivan.Data.DTOs.Actions;
using talrivan.Messaging;
using Xunit;

namespace talrivan.Tests
{
    public class ActionConverterTests
    {
        /// <summary>
        /// Json.NET accepts the single-quoted JSON used in the cases below.
        /// </summary>
        static DTOActionBase Deserialize(string json) => new ActionDeserializer().Deserialize(json);

        [Theory]
        [InlineData("{'action':'request-veldazo-lock','id':'d','token':'t'}", typeof(DTOActionVELDAZOLock))]
        [InlineData("{'action':'release-veldazo-lock','id':'d','token':'t'}", typeof(DTOActionVELDAZORelease))]
        [InlineData("{'action':'request-call-lock','id':'d'}", typeof(DTOActionCallLock))]
        [InlineData("{'action':'release-call-lock','id':'d'}", typeof(DTOActionCallLockRelease))]
        [InlineData("{'action':'hid-output','id':'d','usagePage':8,'usage':9,'value':1}", typeof(HIDOutputSingleValue))]
        [InlineData("{'action':'hid-output','id':'d','usagePage':8,'usage':9,'value':[1,257]}", typeof(HIDOutputArrayValue))]
        [InlineData("{'action':'set-hid-feature','id':'d','usagePage':8,'usage':9,'value':1}", typeof(DTOActionHIDSetFeature))]
        [InlineData("{'action':'request-hid-feature','id':'d','token':'t','usagePage':8,'usage':9}", typeof(DTOActionHIDGetFeature))]
        [InlineData("{'action':'set-softphone-info','id':'d','name':'n'}", typeof(DTOActionSetSoftphoneInfo))]
        public void EachActionKeyGivesItsClass(string json, Type type)
        {
            Assert.IsType(type, Deserialize(json));
        }

        [Theory]
        [InlineData("{'id':'d'}")]
        [InlineData("{'action':'Request-call-lock','id':'d'}")]
        [InlineData("{'action':'request-call-lock'}")]
        [InlineData("{'action':'hid-output','id':'d','usagePage':8,'usage':9}")]
        [InlineData("{'action':'hid-output','id':'d','usagePage':8,'usage':9,'value':'x'}")]
        public void MissingActionUnknownActionMissingFieldOrBadValueThrows(string json)
        {
            // ThrowsAny accepts JsonException or any type derived from it.
            Assert.ThrowsAny<JsonException>(() => Deserialize(json));
        }
    }

    public class TransportTests
    {
        /// <summary>
        /// Each transport keeps a pool thread waiting for output for good, so the pool gets room
        /// for them.
        /// </summary>
        static TransportTests()
        {
            ThreadPool.SetMinThreads(32, 32);
        }

        /// <summary>
        /// Builds input with the same writer the program uses, so a test only sees framing through
        /// Frames.Write.
        /// </summary>
        static byte[] Frame(string text)
        {
            var stream = new MemoryStream();
            Frames.Write(stream, text);
            return stream.ToArray();
        }

        /// <summary>
        /// Runs the input loop over these bytes until it ends.
        /// </summary>
        static List<string> ReadInput(byte[] input, Log log, bool byteByByte = false)
        {
            var ended = new ManualResetEvent(false);
            // The event passed last is set when the input loop stops, and the helper waits up to
            // 10 seconds for it.
            var transport = new MessagingTransport(() => byteByByte ? new ByteByByteStream(input) : new MemoryStream(input), () => new MemoryStream(), ended);
            transport.SetLogReporter(log);
            var inputs = new List<string>();
            transport.OnInput = inputs.Add;
            transport.Start();
            Assert.True(ended.WaitOne(10000));
            return inputs;
        }

        /// <summary>
        /// A pipe whose writer sends one byte at a time.
        /// </summary>
        class ByteByByteStream : MemoryStream
        {
            public ByteByByteStream(byte[] bytes) : base(bytes) { }

            /// <summary>
            /// Returns at most one byte per call, so the reader must put both the length prefix and
            /// the body together from many short reads.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void InputFramesAreReadUntilTheStreamEnds(bool byteByByte)
        {
            // A 10240-character ASCII string is 10240 bytes, the largest length accepted; the case
            // below shows 10241 is refused. "é" takes 2 bytes in UTF-8, so the prefix counts
            // bytes, not characters.
            var longest = new string('x', 10 * 1024);
            var log = new Log();
            Assert.Equal(new[] { "{\"a\":\"é\"}", longest }, ReadInput(Frame("{\"a\":\"é\"}").Concat(Frame(longest)).ToArray(), log, byteByByte));
            Assert.Empty(log.Errors);
        }

        [Fact]
        public void ShortPrefixEndsInput()
        {
            var log = new Log();
            // Three bytes are too few for a prefix. The test expects this to end input quietly,
            // like a normal end of stream, with no error.
            Assert.Empty(ReadInput(new byte[] { 2, 0, 0 }, log));
            Assert.Empty(log.Errors);
        }

        [Theory]
        [InlineData(10 * 1024 + 1)]
        [InlineData(-1)]
        public void OversizeOrNegativeLengthEndsInputWithAnError(int length)
        {
            var log = new Log();
            // The body "{}" after a bad length is never delivered: input stops at the prefix and
            // logs one error.
            Assert.Empty(ReadInput(BitConverter.GetBytes(length).Concat(Encoding.UTF8.GetBytes("{}")).ToArray(), log));
            Assert.Single(log.Errors);
        }

        [Fact]
        public void OutputIsFramedWithItsLengthInBytes()
        {
            // The program writes to the pipe's client end, and the test reads what it wrote from
            // the server end.
            using (var events = new AnonymousPipeServerStream(PipeDirection.In))
            using (var output = new AnonymousPipeClientStream(PipeDirection.Out, events.ClientSafePipeHandle))
            {
                var transport = new MessagingTransport(() => new MemoryStream(), () => output, new ManualResetEvent(false));
                transport.Start();
                transport.Output("é");

                var bytes = new byte[6];
                // A pipe read can return fewer bytes than asked for, so the loop reads until all 6
                // have arrived.
                for (int offset = 0; offset < bytes.Length;) offset += events.Read(bytes, offset, bytes.Length - offset);
                // "é" is the two UTF-8 bytes C3 A9, so the prefix is 2, written low byte first in
                // four bytes.
                Assert.Equal(new byte[] { 2, 0, 0, 0, 0xC3, 0xA9 }, bytes);
            }
        }
    }
}

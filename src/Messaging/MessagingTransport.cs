/*
 * Carries length-prefixed UTF-8 messages between this process and the SDK over two streams. Start
 * launches two background tasks. The input task reads a 4-byte length and then that many bytes,
 * and passes the decoded string to OnInput. The output task takes strings queued by Output from a
 * blocking collection and writes them with the same framing, so Output can be called from any
 * thread. When the input loop ends, it sets the shared reset event that lets Program shut down.
 * SetLogReporter must be called before Start, since both loops log IO errors through it.
 */
using talrivan.Logging;
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace talrivan.Messaging
{
    public class MessagingTransport : IMessagingTransport
    {
        /// <summary>
        /// Owned by the caller, which waits on it. It is set once, when the input loop stops.
        /// </summary>
        private readonly ManualResetEvent mrse;

        /// <summary>
        /// Called whenever an input is received from the SDK.
        /// Gets called from a non-UI thread.
        /// </summary>
        public Action<string> OnInput { get; set; }

        /// <summary>
        /// Used for transferring received events into the send queue, 
        /// in a threadsafe manner.
        /// </summary>
        readonly BlockingCollection<string> bc = new BlockingCollection<string>();
        /// <summary>
        /// Factories rather than streams, so a loop can dispose a failed stream and open a fresh
        /// one after an IOException.
        /// </summary>
        private Func<System.IO.Stream> inputStreamFunc;
        private Func<System.IO.Stream> outputStreamFunc;
        private ILogReporter logReporter;

        public MessagingTransport(Func<System.IO.Stream> inputStream, Func<System.IO.Stream> outputStream, ManualResetEvent mrse)
        {
            inputStreamFunc = inputStream;
            outputStreamFunc = outputStream;
            this.mrse = mrse;
        }

        public void SetLogReporter(ILogReporter logReporter)
        {
            this.logReporter = logReporter;
        }

        public void Start()
        {
            // fire & forget
            Task.Factory.StartNew(OutputTask);
            Task.Factory.StartNew(InputTask);
        }

        private void InputTask()
        {
            var inStream = inputStreamFunc();

            while (true)
            {
                try
                {
                    var prefixBuffer = new byte[4];
                    // A single Read may return fewer than 4 bytes, so it loops like the message
                    // read below; end of stream before all 4 ends the input loop.
                    var prefixOffset = 0;
                    while (prefixOffset < 4)
                    {
                        var prefixRead = inStream.Read(prefixBuffer, prefixOffset, 4 - prefixOffset);
                        if (prefixRead <= 0)
                        {
                            throw new InvalidOperationException("Unable to read mandatory prefix of 4 bytes.");
                        }
                        prefixOffset += prefixRead;
                    }
                    // BitConverter uses the host's byte order; on a little-endian host, prefix
                    // bytes 10 00 00 00 give 16. The limit 10 * 1024 allows at most 10240 bytes,
                    // so 10241 throws.
                    var messageLength = BitConverter.ToInt32(prefixBuffer, 0);
                    // Oversize and negative lengths fall to the general catch, which logs them and
                    // ends the loop.
                    if (messageLength > 10 * 1024)
                    {
                        throw new OverflowException("Incoming message too large.");
                    }
                    else if (messageLength < 0)
                    {
                        throw new IndexOutOfRangeException("Cannot read negative number of bytes.");
                    }

                    // A length of 0 gives an empty array, and an empty string is passed to
                    // OnInput.
                    var bytes = new byte[messageLength];

                    var offset = 0;
                    while (offset < messageLength)
                    {
                        var read = inStream.Read(bytes, offset, messageLength - offset);
                        if (read <= 0)
                        {
                            throw new InvalidOperationException("Unable to read the complete message.");
                        }
                        offset += read;
                    }

                    var str = Encoding.UTF8.GetString(bytes);

                    // OnInput runs on this task, so the next message is not read until the handler
                    // returns.
                    OnInput(str);
                }
                catch (System.IO.IOException ioex)
                {
                    // An IOException is logged, the input stream is replaced with a fresh one, and
                    // reading continues.
                    logReporter.Error(ioex);
                    inStream.Dispose();
                    inStream = inputStreamFunc();
                }
                catch (InvalidOperationException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    logReporter.Error(ex);
                    break;
                }
            }

            // Reached after any exit from the loop, which wakes Main for cleanup.
            mrse.Set();
        }

        private void OutputTask()
        {
            var outStream = outputStreamFunc();

            while (true)
            {
                try
                {
                    // Take blocks until Output adds a string, so this loop waits without spinning.
                    var s = bc.Take();
                    var bytes = Encoding.UTF8.GetBytes(s);
                    // The length is written least-significant byte first. For example, 300 bytes
                    // gives 2C 01 00 00.
                    outStream.WriteByte((byte)((bytes.Length >> 0) & 0xff));
                    outStream.WriteByte((byte)((bytes.Length >> 8) & 0xff));
                    outStream.WriteByte((byte)((bytes.Length >> 16) & 0xff));
                    outStream.WriteByte((byte)((bytes.Length >> 24) & 0xff));
                    outStream.Write(bytes, 0, bytes.Length);
                    outStream.Flush();
                }
                catch (System.IO.IOException ioex)
                {
                    // The message being written when the IOException occurred is lost. The stream
                    // is reopened and the loop takes the next message.
                    outStream.Dispose();
                    outStream = outputStreamFunc();
                    logReporter.Error(ioex);
                }
                catch (Exception)
                {
                    System.Diagnostics.Debugger.Break();
                }
            }
        }

        public void Output(string json)
        {
            // Only enqueues; the output task writes messages in the order they were added.
            bc.Add(json);
        }
    }
}

/*
 * Wires up the console process and keeps it alive until the input stream ends or a console control
 * event arrives. Main first builds the serializers, transport and log reporter, so later failures
 * can be logged. It then builds the device, lock and softphone components and the three handlers,
 * starts the transport, reports initialization and starts device scanning. It blocks on a reset
 * event that both the input loop and the console handler set. Afterwards it releases held call
 * locks, disconnects the softphone client and flags that cleanup is done.
 */
using System;
using System.Threading;
using talrivan.Data;
using talrivan.Data.Serialization;
using talrivan.Data.Deserialization;
using talrivan.Messaging;
using talrivan.Logging;
using talrivan.Devices;
using talrivan.Domain;
using UsbDeviceScanner;
using talrivan.SystemComm.CallLocking;
using talrivan.SystemComm.VeldazoLocking;
using talrivan.SystemComm.FenlarioDirect;
using talrivan.SoftphoneIntegration;

namespace talrivan
{
    class Program
    {
        /// <summary>
        /// Kept in a static field so the delegate handed to native code stays reachable while it is
        /// registered.
        /// </summary>
        private static ConsoleEventDelegate consoleEventHandler;

        static void Main(string[] args)
        {
            var hasDisposed = false;

            var mrse = new ManualResetEvent(false);

            // On a console control event, the handler wakes Main and then waits for cleanup,
            // polling every 10 ms. Returning false lets the next registered handler run.
            consoleEventHandler = delegate (int type)
            {
                mrse.Set();

                while (!hasDisposed)
                {
                    Thread.Sleep(10);
                }

                return false;
            };
            SetConsoleCtrlHandler(consoleEventHandler, true);

            var actionDeserializer = new ActionDeserializer();
            var eventSerializer = new EventSerializer();
            var dataHelper = new DataHelper(actionDeserializer, eventSerializer);
            var messagingTransport = new MessagingTransport(Console.OpenStandardInput, Console.OpenStandardOutput, mrse);
            var logReporter = new LogReporter(messagingTransport, dataHelper);
            // The transport and the log reporter each need the other, so the reporter is attached
            // after both exist.
            messagingTransport.SetLogReporter(logReporter);


            try
            {
                IDeviceManagement deviceManagement = new DeviceManagement(new UsbDeviceScanner.UsbDeviceScanner(), logReporter);
                ICallLockManagement callLockManagement = new CallLockManagement();
                IVeldazoLockManagement veldazoLockManagement = new VeldazoLockManagement(logReporter);
                IFenlarioDirectHelper fenlarioDirectHelper = new FenlarioDirectHelper();
                ISoftphoneIntegration softphoneIntegration = new SoftphoneIntegration.SoftphoneIntegration(logReporter);
                var sdkInputEventHandler = new SdkInputEventHandler(dataHelper, messagingTransport, deviceManagement, callLockManagement, veldazoLockManagement, fenlarioDirectHelper, softphoneIntegration, logReporter);
                var deviceEventHandler = new DeviceEventHandler(dataHelper, messagingTransport, deviceManagement, callLockManagement);
                var systemEventHandler = new SystemEventHandler(dataHelper, messagingTransport, veldazoLockManagement, fenlarioDirectHelper);

                messagingTransport.Start();
                systemEventHandler.OnConsoleAppInitialized();
                deviceManagement.Start();

                mrse.WaitOne();

                callLockManagement.Dispose();
                softphoneIntegration.DisconnectClient();

                hasDisposed = true;
            }
            catch (Exception ex)
            {
                logReporter.Error(ex);
                // Set before rethrowing so that a waiting console handler can return.
                hasDisposed = true;
                throw;
            }

        }

        private delegate bool ConsoleEventDelegate(int eventType);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "SetConsoleCtrlHandler", SetLastError = true)]
        private static extern bool SetConsoleCtrlHandler(ConsoleEventDelegate callback, bool add);
    }
}

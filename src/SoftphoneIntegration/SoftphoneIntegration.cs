/*
 * Registers this process as a client of the shared softphone info manager and relays focus
 * changes. ConnectClient validates its arguments, creates the manager on first use and registers
 * the id. On success it subscribes to updates, publishes name, version and ready flags, and
 * creates a per-client registry key under the current user. OnSharedInfoUpdated raises InFocus
 * only when the shared focus flag differs from the last known value. DisconnectClient deletes the
 * key, unregisters and disposes the manager, then sets the manager to null, so a later connect
 * creates a new one.
 */
using Microsoft.Win32;
using SharedSoftphoneInfo;
using talrivan.Logging;
using System;
using System.Collections.Concurrent;

namespace talrivan.SoftphoneIntegration
{
    class SoftphoneIntegration : ISoftphoneIntegration
    {
        //++++++++++++++++++++++++++++++++++++++++ SoftphoneInfo shared .NET memory ++++++++++++++++++++++++++++++++++++++++
        private SharedSoftphoneInfoManager sharedSoftphoneInfo;
        public bool Connected { get; private set; }
        public Action<bool> InFocus { get; set; }
        public bool IsInFocus
        {
            get
            {
                // Reads the shared flag only while connected. A disconnected client, or a read
                // failure (which is logged), reports false.
                if (connected)
                {
                    try
                    {
                        return sharedSoftphoneInfo.IsInFocus;
                    }
                    catch (Exception ex)
                    {
                        logReporter.Error(ex);
                    }
                }

                return false;
            }
            set
            {
                try
                {
                    // If writing the shared flag fails, the error is logged and lastIsInFocusState
                    // keeps its old value.
                    sharedSoftphoneInfo.IsInFocus = value;
                    // This client's own change is the last known focus, so only a later change is sent.
                    lastIsInFocusState = value;
                }
                catch (Exception ex)
                {
                    logReporter.Error(ex);
                }
            }
        }

        private bool connected;
        private bool lastIsInFocusState;
        /// <summary>
        /// The registry key name is derived from this id, so it must stay set until
        /// DisconnectClient deletes the key.
        /// </summary>
        private Guid myId = Guid.Empty;
        private ILogReporter logReporter;

        public SoftphoneIntegration(ILogReporter logReporter)
        {
            this.logReporter = logReporter;
        }

        public bool ConnectClient(Guid id, string clientName, Version clientVersion)
        {
            if (id.Equals(Guid.Empty)) throw new ArgumentException("Invalid GUID", "id");
            if (string.IsNullOrEmpty(clientName)) throw new ArgumentException("Client name must be specified", "clientName");
            if (clientVersion == null) throw new ArgumentNullException("clientVersion", "Client version cannot be null");
            // The checks run in order, so a second call while connected throws
            // InvalidOperationException only after valid arguments.
            if (connected) throw new InvalidOperationException("Client is already connected");

            if (sharedSoftphoneInfo == null)
            {
                try
                {
                    // If construction fails, the method returns false without registering, and the
                    // next call tries again.
                    sharedSoftphoneInfo = new SharedSoftphoneInfoManager();
                }
                catch (Exception)
                {
                    sharedSoftphoneInfo = null;
                    return false;
                }
            }

            // If registration is refused, nothing is subscribed or published. The manager is kept
            // for a later attempt.
            connected = sharedSoftphoneInfo.RegisterClient(id);

            if (connected)
            {
                sharedSoftphoneInfo.SharedInfoUpdated += OnSharedInfoUpdated;

                myId = id;
                sharedSoftphoneInfo.SoftphoneName = clientName;
                sharedSoftphoneInfo.SoftphoneVersion = clientVersion;
                sharedSoftphoneInfo.IsSoftphoneConnected = true;
                sharedSoftphoneInfo.IsSoftphoneReady = true;
                // Seeds the last known focus so the first update event fires only on an actual
                // change.
                lastIsInFocusState = sharedSoftphoneInfo.IsInFocus;

                // The "B" format gives the GUID in braces. The key's handle is disposed at once,
                // leaving only the key.
                Registry.CurrentUser.CreateSubKey(string.Format(@"Software\Fenlario\SDK\FenlarioHidTelephonySdkClients\{0}", id.ToString("B"))).Dispose();

            }

            Connected = connected;
            return connected;
        }

        public void DisconnectClient()
        {
            try
            {
                // Deletion is attempted even when no client connected. A missing key throws, which
                // is logged, and disconnect continues.
                Registry.CurrentUser.DeleteSubKey(string.Format(@"Software\Fenlario\SDK\FenlarioHidTelephonySdkClients\{0}", myId.ToString("B")));
            }
            catch (Exception ex)
            {
                logReporter.Error(ex);
            }

            connected = false;
            myId = Guid.Empty;

            if (sharedSoftphoneInfo != null)
            {
                try
                {
                    sharedSoftphoneInfo.IsSoftphoneConnected = false;
                    sharedSoftphoneInfo.SharedInfoUpdated -= OnSharedInfoUpdated;
                    sharedSoftphoneInfo.UnregisterClient();
                    sharedSoftphoneInfo.Dispose();
                }
                catch (Exception ex)
                {
                    logReporter.Error(ex);
                }
                finally
                {
                    // Runs even if teardown failed, so afterwards the object always reads as
                    // disconnected and has no manager.
                    sharedSoftphoneInfo = null;
                    Connected = false;
                }
            }
        }

        private void OnSharedInfoUpdated(object sender, EventArgs eventArgs)
        {
            // Reads the shared flag from the manager's event, compares it with the last known
            // value, and updates that value before invoking the callback.
            if (lastIsInFocusState != sharedSoftphoneInfo.IsInFocus)
            {
                lastIsInFocusState = sharedSoftphoneInfo.IsInFocus;
                InFocus(sharedSoftphoneInfo.IsInFocus);
            }
        }
    }
}

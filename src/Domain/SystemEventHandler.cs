using System;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using talrivan.Data;
using talrivan.Messaging;
using talrivan.SystemComm.VeldazoLocking;
using talrivan.SystemComm.FenlarioDirect;
using talrivan.Data.DTOs.Events;

namespace talrivan.Domain
{
    /// <summary>
    /// Turns system power-mode changes, VELDAZO lock acquisitions and app start-up into JSON
    /// events and hands them to the messaging transport. Dispose must be called to detach from the
    /// static SystemEvents hook.
    /// </summary>
    public class SystemEventHandler : IDisposable
    {
        private IDataHelper dataHelper;
        private IMessagingTransport messagingTransport;
        private IVeldazoLockManagement veldazoLockManagement;
        private IFenlarioDirectHelper fenlarioDirectHelper;

        /* Constructors */
        public SystemEventHandler(IDataHelper dataHelper, IMessagingTransport messagingTransport, IVeldazoLockManagement veldazoLockManagement, IFenlarioDirectHelper fenlarioDirectHelper)
        {
            this.dataHelper = dataHelper;
            this.messagingTransport = messagingTransport;
            this.veldazoLockManagement = veldazoLockManagement;
            this.fenlarioDirectHelper = fenlarioDirectHelper;

            /* Subscribe to set events with the lock manager */
            SetupSystemEvents();

            // SystemEvents is static, so this subscription keeps the instance reachable until
            // Dispose removes it.
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        }

        /* ================================================================= */

        /**
         * EVENT: When the power mode changes on the system
         */
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            /* Attempt to parse the enum */
            if(Enum.TryParse(e.Mode.ToString(), true, out PowerMode mode))
            {
                /* Create a new event object for the mode change notification */
                DTOEventPowerModeChange eventForJS = new DTOEventPowerModeChange()
                {
                    PowerMode = mode
                };

                /* Serialize and push to the transport layer for output */
                this.messagingTransport.Output(this.dataHelper.SerializeEvent(eventForJS));
            }
        }

        /**
         * Performed on start to enable the lock manager event setup
         */
        private void SetupSystemEvents()
        {
            // Plain assignment, not +=, so this replaces any handler set on the lock manager
            // before.
            veldazoLockManagement.OnLockAcquired = OnVeldazoLockAcquired;
        }

        /**
         * EVENT: A VELDAZO lock was acquired
         * 
         * @param token the unique event token for this lock
         */
        private void OnVeldazoLockAcquired(string token)
        {
            /* Create a new event object for the VELDAZO lock notification */
            var content = new DTOEventVeldazoLockAcquired()
            {
                Token = token
            };

            /* Serialize and push to the transport layer for output for this lock acquire state */
            this.messagingTransport.Output(this.dataHelper.SerializeEvent(content));
        }

        /**
         * Called when the console app has been initialized
         */
        public void OnConsoleAppInitialized()
        {
            /* Push a ready event */
            var readyEvent = new DTOEventReady()
            {
                Version = this.GetAssemblyVersion(),
                FenlarioDirectInstalled = this.fenlarioDirectHelper.IsFenlarioDirectInstalled()
            };

            /* Serialize and push event to the transport layer for output */
            this.messagingTransport.Output(this.dataHelper.SerializeEvent(readyEvent));
        }

        /**
         * Resolve the assembly version
         */
        private string GetAssemblyVersion()
        {
            /* Require and return the informational version number */
            return typeof(Program).Assembly.GetCustomAttributes<AssemblyInformationalVersionAttribute>().FirstOrDefault().InformationalVersion;
        }

        /* ================================================================= */

        /**
         * Called when the object is being destroyed and should
         * cleanup any resources
         */
        public void Dispose()
        {
            // Only the power-mode hook is detached here; the lock manager still holds
            // OnVeldazoLockAcquired after disposal.
            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
        }
    }
}

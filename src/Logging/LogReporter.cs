/*
 * Sends log messages to the SDK as log events over the same transport used for all other events.
 * Info, Warning and Error all go through LogMessage. LogMessage serializes a DTO whose level is
 * the enum name lowercased; for example, LogLevel.Warning becomes "warning". The constructor also
 * subscribes to the app domain's unhandled-exception event, so such crashes are reported the same
 * way.
 */
using System;
using talrivan.Data;
using talrivan.Data.DTOs.Events;
using talrivan.Messaging;

namespace talrivan.Logging
{
    public class LogReporter : ILogReporter
    {
        private IMessagingTransport messagingTransport;
        private IDataHelper dataHelper;

        public LogReporter(IMessagingTransport messagingTransport, IDataHelper dataHelper)
        {
            this.messagingTransport = messagingTransport;
            this.dataHelper = dataHelper;

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        public void Info(string message)
        {
            LogMessage(message, LogLevel.Info);
        }

        public void Warning(string warning)
        {
            LogMessage(warning, LogLevel.Warning);
        }

        public void Error(Exception ex)
        {
            LogMessage(ex.ToString(), LogLevel.Error);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            Error(ex);
        }

        private void LogMessage(string message, LogLevel level)
        {
            try
            {
                var log = new DTOEventLog()
                {
                    Message = message,
                    Level = level.ToString().ToLower()
                };

                messagingTransport.Output(dataHelper.SerializeEvent(log));
            }
            catch(Exception)
            {
                // A failure while building or queueing the entry is not rethrown to the caller; a
                // debugger break is requested instead.
                System.Diagnostics.Debugger.Break();
            }
        }
    }
}

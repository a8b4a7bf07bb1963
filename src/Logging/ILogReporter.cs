/*
 * Logging sink with separate calls for info text, warnings and exceptions.
 */
using System;

namespace talrivan.Logging
{
    public interface ILogReporter
    {
        void Info(string message);
        void Warning(string warning);
        void Error(Exception ex);
    }
}

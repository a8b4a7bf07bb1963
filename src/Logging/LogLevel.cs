/*
 * Severity levels named after the three ILogReporter calls: info, warning, error.
 */
namespace talrivan.Logging
{
    public enum LogLevel
    {
        Info,
        Warning,
        Error
    }
}

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Severity of a log line
    /// </summary>
    public enum Severity
    {
        Error,
        Informational
    }

    /// <summary>
    /// Writes the web server's log lines on the console
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Writes a message
        /// </summary>
        public static void Write(Severity severity, string message)
        {
            // The round-trip "O" format in UTC keeps lines sortable by time.
            Console.WriteLine($"{DateTime.UtcNow:O} [{severity}] {message}");
        }

        /// <summary>
        /// Writes an exception caught by a caller
        /// </summary>
        public static void Write(Severity severity, Exception ex, string caller)
        {
            // Only the type name and message are written, with no stack trace.
            Write(severity, $"{caller}: {ex.GetType().Name}: {ex.Message}");
        }
    }
}

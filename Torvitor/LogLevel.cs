namespace Torvitor {
    /// <summary>
    /// Severity of a log entry, lowest first; Logger keeps entries at or above CurrentLogLevel.
    /// </summary>
    public enum LogLevel {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}

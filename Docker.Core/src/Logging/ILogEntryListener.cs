namespace Docker.Core.Logging
{
    /// <summary>
    /// This listener will be called for every log messages, after it has been forwarded to the file
    /// </summary>
    public interface ILogEntryListener
    {
        /// <summary>
        /// Invoked once per entry, only after that entry has been forwarded to the file.
        /// </summary>
        void Log(LogEntry entry);
    }
}

namespace CommunityInstaller
{
    /// <summary>
    ///     A log event sink.
    /// </summary>
    public interface ILog
    {
        /// <summary>
        ///     Log a standard message.
        /// </summary>
        /// <param name="message"></param>
        void LogOut(string message);

        /// <summary>
        ///     Log an error message.
        /// </summary>
        /// <param name="message"></param>
        void LogError(string message);
    }

    /// <summary>
    ///     Logger creator.
    /// </summary>
    public interface ILogManager
    {
        /// <summary>
        ///     Creates a new logger instance.
        /// </summary>
        /// <param name="sourceName">A log source name that acts as the logging subsystem in a custom event log.</param>
        /// <returns></returns>
        ILog GetLogger(string sourceName);

        /// <summary>
        ///     Get the file path where the logs are written to.
        /// </summary>
        string OutFile { get; }
    }
}

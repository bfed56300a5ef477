namespace Docker.Core.Logging
{
    /// <summary>
    /// Type of Logging
    /// </summary>
    public enum ChannelType
    {
        Info,
        Warning,
        Error,
        Debug,
        Fatal,
        Panic,
        /// <summary>
        /// Unknown is last, so it has the highest ordinal and follows every named severity.
        /// </summary>
        Unknown


    }
}

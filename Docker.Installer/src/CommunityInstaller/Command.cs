namespace CommunityInstaller
{
    /// <summary>
    ///     The action of the installer.
    /// </summary>
    public enum Command
    {
        /// <summary>
        ///     Install D4W.
        /// </summary>
        Install,

        /// <summary>
        ///     Uninstall D4W.
        /// </summary>
        Uninstall,

        /// <summary>
        ///     Check whether an update is available.
        /// </summary>
        CheckForUpdate
    }
}

namespace CommunityInstaller.Analytics
{
    /// <summary>
    ///     All events supported by the installer.
    /// </summary>
    public enum AnalyticEvents
    {
        /// <summary>
        ///     Event used to track when installation started.
        /// </summary>
        EventInstallStarted,

        /// <summary>
        ///     Event used to track when the user abort the process manually.
        /// </summary>
        ActionCancelInstall,

        /// <summary>
        ///     Event used to track the result of installing, only sent if an error occur during installation,
        /// </summary>
        EventFailToInstall,

        /// <summary>
        ///     Event used to track when uninstall started.
        /// </summary>
        EventUninstallStarted,

        /// <summary>
        ///     Event used to track when the user cancelled uninstall.
        /// </summary>
        EventCancelUninstall,

        /// <summary>
        ///     Event used to track when the uninstall has failed
        /// </summary>
        EventFailToUninstall,
        
        /// <summary>
        ///     Check if the given version is accessible
        /// </summary>
        EventCheckForUpdateInfo,

        /// <summary>
        ///     Report when the user accept update
        /// </summary>
        ActionAcceptUpdate,

        /// <summary>
        ///     Report when the user did not accept the update
        /// </summary>
        ActionCancelUpdate,

        /// <summary>
        ///     Report that an update was skipped during installation
        /// </summary>
        EventSkipUpdate,

        /// <summary>
        ///     Report that an update is invalid
        /// </summary>
        EventFailToCheckForUpdate,

        /// <summary>
        ///     Report that the process lock was found.
        /// </summary>
        EventProcessLock,
        
        /// <summary>
        ///     Report that the patch installation has failed
        /// </summary>
        EventFailToPatchInstall

    }
}

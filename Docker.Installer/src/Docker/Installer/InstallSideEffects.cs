namespace Docker.Installer
{
    /// <summary>
    /// Shared variables to record any essential things that happened
    /// in the middle of an installation that need to be cleaned up
    /// before the installer exits.
    /// </summary>
    public static class InstallSideEffects
    {
        /// <summary>
        /// Volatile, because these flags may be set on a worker thread and read later on another
        /// thread before exit.
        /// </summary>
        private static volatile bool _mustLogoff = false;
        private static volatile bool _mustRestart = false;
        
        /// <summary>
        /// Indicates the last installation step added the current user to
        /// a required group, so the user needs to logout. The
        /// workaround/fix is just to log off Windows, so we reboot
        /// the VM at the end, which is semantically equivalent.
        /// </summary>
        public static bool MustLogoff { get { return _mustLogoff; } set { _mustLogoff = value; } }
        
        /// <summary>
        /// Indicates the install succeeded, but a reboot is required
        /// to get the services up and running successfully.
        /// </summary>
        public static bool MustRestart { get { return _mustRestart; } set { _mustRestart = value; } }
    }
}

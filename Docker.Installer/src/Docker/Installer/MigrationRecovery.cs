namespace Docker.Installer
{
    /// <summary>
    /// Decides what to do with a leftover <c>migration.json</c> when the app starts.
    /// </summary>
    internal static class MigrationRecovery
    {
        /// <summary>
        /// Given whether an admin or per-user installation is still present, decide how to treat a
        /// leftover <c>migration.json</c>:
        /// <list type="bullet">
        /// <item>An installation exists → the leftover file is stale; <see cref="MigrationRecoveryAction.Clear"/> it.</item>
        /// <item>No installation exists → <see cref="MigrationRecoveryAction.SurfaceBrokenAdminError"/>.</item>
        /// </list>
        /// </summary>
        internal static MigrationRecoveryAction Decide(bool adminInstallResolves, bool perUserInstallResolves)
        {
            // Any installation that still resolves means the migration either finished or was
            // rolled back, so the file carries no work to resume.
            if (adminInstallResolves || perUserInstallResolves)
                return MigrationRecoveryAction.Clear;
            // With neither installation present, the admin copy was removed and nothing replaced
            // it.
            return MigrationRecoveryAction.SurfaceBrokenAdminError;
        }
    }
}

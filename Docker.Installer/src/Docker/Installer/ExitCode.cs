namespace Docker.Installer
{
    /// <summary>
    /// The process exit codes as a typed value; each member takes its number from ExitCodes, so the
    /// two names of a code can never disagree.
    /// </summary>
    internal enum ExitCode
    {
        Success = ExitCodes.Success,
        OperationFailed = ExitCodes.Failed,
        /// <summary>The existing installation does not allow the operation (an MSI install).</summary>
        ValidationFailed = ExitCodes.MsiAlreadyInstalled,
        InstallationArgumentInvalid = ExitCodes.InvalidArguments,
        GeneralError = ExitCodes.Error,
        AlreadyRunning = ExitCodes.AlreadyRunning,
    }
}

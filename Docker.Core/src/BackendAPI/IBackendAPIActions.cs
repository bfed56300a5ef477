using Docker.Core.Di;

namespace Docker.Core.BackendAPI
{
    /// <summary>
    /// What to do when the service is absent or runs another version. Without a user to ask, the
    /// unattended answers apply.
    /// </summary>
    [ImplementedBy(typeof(UnattendedBackendAPIActions))]
    public interface IBackendAPIActions
    {
        bool ShouldStartServiceManually();

        void StartDebugAPIServer(string pipeName);

        VersionMismatchResolution NegotiateDebugVersionMismatch(IVersion version);
    }

    public enum VersionMismatchResolution
    {
        Fail,
        ConnectToRunningService,
        LaunchDebugServer
    }
}

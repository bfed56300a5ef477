/*
 * Names of the installer's telemetry events; GetEventType turns each name into the event string
 * sent, e.g. EventInstallFinished becomes eventInstallFinished.
 */
namespace Docker.Installer.Analytics
{
    public enum AnalyticEvents
    {
        EventInstallingUpdate,
        EventInstallFinished,
        ActionCancelInstall,
        EventFailToInstall,

        EventUninstallStarted,
        EventCancelUninstall,
        EventFailToUninstall,

        EventProcessLock,
        EventFailToPatchInstall,
        EventCheckForUpdateInfo,

        EventEventScheduleDeletion,
        
        EventUpdateReverted,
    }
}

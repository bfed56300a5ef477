/*
 * Lists the analytics events that callers pass to tracking and notification calls.
 */
namespace Docker.Core.Tracking
{
    /// <summary>
    /// The members have no explicit values, so they are numbered from zero in declaration order:
    /// Heartbeat is 0 and None is 1. default(AnalyticEvents) is therefore Heartbeat, not None.
    /// Inserting or reordering members shifts the numbers of every member after that point, which
    /// matters to any code that stores or compares the numeric values.
    /// </summary>
    public enum AnalyticEvents
    {
        Heartbeat,
        None,
        AppLaunched,
        AppRunning,
        InstallShowWelcomePopup,
        EventShowUpdateWindow,
        EventRestartComputer,
        EventShowEnableFeature,
        EventBackendStarted,
        EventShowBanner,
        EventTemplatesInfo,
        ActionAcceptUpdate,
        ActionCancelUpdate,
        ActionDownloadKitematic,
        ActionEnableFeature,
        ActionIgnoreUpdate,
        ActionKonamiCode,
        ActionLoginGoToDockerCloud,
        ActionLoginSucceded,
        ActionMenuAbout,
        ActionMenuChangeOrganization,
        ActionMenuCheckForUpdate,
        ActionMenuCloudLogin,
        ActionMenuCloudLogout,
        ActionMenuCreateRepository,
        ActionMenuDocumentation,
        ActionMenuFeedback,
        ActionMenuKitematic,
        ActionMenuOpenAllRepositories,
        ActionMenuOpenEnterpriseEdition,
        ActionMenuOpenRepository,
        ActionMenuOpenStore,
        ActionMenuQuit,
        ActionMenuRestart,
        ActionMenuSettings,
        ActionMenuSwitchLinuxDaemon,
        ActionMenuSwitchWindowsDaemon,
        ActionNpsDismisSucceded,
        ActionNpsDismissFailed,
        ActionNpsResponseFailed,
        ActionNpsResponseSucceded,
        ActionOpenAcknowledgements,
        ActionOpenLicenseAgreements,
        ActionOpenReleaseNotes,
        ActionResetToDefault,
        ActionRestart,
        ActionSettingsChanged,
        ActionSkipUpdate,
        ActionSwitchChannel,
        ActionSwitchVersionPack,
        ActionClickBanner,
        ActionDisplayImagePage,
    }
}

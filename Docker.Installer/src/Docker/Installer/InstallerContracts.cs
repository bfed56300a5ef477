/*
 * Shared contracts of the installer: the commands and exit codes, the wizard state machine and UI
 * callback that command handlers pair up, the steps a workflow runs, and the environment and
 * manifest services. Handlers call SetStateMachine with a workflow and then return the result of
 * Start.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.Logging;
using Docker.Core.Pipe;
using Docker.Core.UpdateDownloader;
using Docker.Installer.Analytics;
using Docker.Installer.Features;
using Docker.Installer.Stubs;
using SharpCompress.Archives.Zip;
using Microsoft.Win32;


namespace Docker.Installer
{
    public enum Command
    {
        Install,
        Uninstall,
        Prepare,
        Validate,
    }

    /// <summary>
    /// Success is 0 and every code is distinct; Error, AlreadyRunning and NotElevated are the
    /// negative ones.
    /// </summary>
    internal static class ExitCodes
    {
        public const int Success = 0;

        public const int Failed = 1;

        public const int Cancelled = 2;

        public const int UpToDate = 3;

        public const int MsiAlreadyInstalled = 4;

        public const int UnsupportedWindowsVersion = 5;

        public const int WindowsFeatureNotEnabled = 6;

        public const int WindowsServiceUnavailable = 7;

        public const int NotEnoughDiskSpace = 8;

        public const int UnsupportedArchitecture = 9;

        public const int InvalidArguments = 10;

        public const int Error = -5;

        public const int AlreadyRunning = -6;

        public const int NotElevated = -1;
    }

    /// <summary>
    /// Workflow driven by the wizard UI: Initialize receives the callback, and ProcessAsync takes a
    /// cancellation token and yields an int result.
    /// </summary>
    public interface IWizardStateMachine
    {
        string Title { get; }

        void Initialize(IWizardVisualStateCallback callback);

        Task<int> ProcessAsync(CancellationToken cancelToken);
    }

    public enum UpdatePhase
    {
        Staging,
        Backup,
        Activation,
        Components,
        Validation,
        Cleanup,
    }

    /// <summary>
    /// Phase of a (possibly interrupted) admin→per-user migration.
    /// </summary>
    public enum MigrationPhase
    {
        /// <summary>Migration started; nothing durable changed yet.</summary>
        Started,

        /// <summary>Admin artifacts being torn down.</summary>
        TearingDown,

        /// <summary>Admin artifacts removed; a per-user install (maybe) still needed.</summary>
        AdminUninstalled,
    }

    /// <summary>
    /// How to reconcile with persisted migration state at the start of a run.
    /// </summary>
    internal enum MigrationRecoveryAction
    {
        /// <summary>Nothing in flight — clear.</summary>
        Clear,

        /// <summary>Surface a clear error about the broken admin installation instead of guessing.</summary>
        SurfaceBrokenAdminError,
    }

    /// <summary>
    /// UI side of a wizard run; handlers set a state machine first and use the int from Start as
    /// their exit code.
    /// </summary>
    public interface IWizardVisualStateCallback
    {
        void SetStateMachine(IWizardStateMachine stateMachine);

        void SetProgressState(WizardProgress progress);

        void SetSuccessMessage(string version, string message, Action? onForceUpdate = null);

        void SetFailureMessage(string version, string message, string details, Action? onDismiss = null);

        void CloseWithoutConfirm();

        bool AskForConfirmation(string message, string title);

        int Start();
    }

    /// <summary>
    /// One unit of work in a workflow; DoAsync can be cancelled through its token, while UndoAsync
    /// takes none.
    /// </summary>
    internal interface IStep
    {
        ILogger Log { get; set; }
        IAnalytics Analytics { get; set; }
        string Description { get; }

        bool IsOptional { get; }

        bool Enabled { get; set; }

        string BasePath { get; set; }
        WindowsOSVersionPredicate OSCondition { get; }

        UninstallInfo Info { get; set; }

        Task DoAsync(CancellationToken cancelToken);

        Task UndoAsync();
    }

    /// <summary>
    /// Relaunch helpers used by the command handlers: a true RelaunchFromTemp tells the caller to
    /// stop with Success, and the caller passes on the int that RelaunchAsAdmin returns.
    /// </summary>
    internal interface IProcessEnvironmentDetector
    {
        int RelaunchAsAdmin(InstallerSettings settings);

        bool RelaunchFromTemp(InstallerSettings settings, ExistingInstallation? installation);

        bool IsUnsafeLocation();
    }

    /// <summary>
    /// Build takes only settings, while BuildForInstalled also takes an ExistingInstallation; the
    /// uninstall handlers call BuildForInstalled only when an installation exists.
    /// </summary>
    internal interface IManifestBuilder
    {
        Manifest Build(InstallerSettings settings);
        Manifest BuildForInstalled(InstallerSettings settings, ExistingInstallation installed);
    }

}

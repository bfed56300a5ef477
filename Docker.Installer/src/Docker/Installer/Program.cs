/*
 * Runs the installer process. It blocks concurrent runs with a named mutex, turns the arguments
 * into settings, checks the shared data directory when elevated, and recovers from interrupted
 * updates and migrations. It then decides between a per-user and a per-machine run and hands the
 * settings to a single command handler. The settings are changed in a fixed order (store default,
 * optional install-type dialog, architecture and hypervisor-platform fallbacks, LocalSystem
 * rejection) before IsUserInstallation reads them, so reordering those calls changes which path is
 * taken. Any exception that reaches Main is logged, shown, written to the --errfile path and
 * turned into an exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Docker.Core;
using Docker.Installer.Analytics;
using Docker.Installer.Stubs;
using Docker.Core.Logging;
using Docker.Installer.Features;
using Docker.Installer.Cmd;
using Version = Docker.Core.Version;

namespace Docker.Installer
{
    /// <summary>
    /// Holds the static entry point and its helpers. Most helpers receive environment facts such as
    /// interactivity, OS architecture, a query delegate and the LocalSystem flag as parameters, so
    /// each decision depends only on its arguments.
    /// </summary>
    public class Program
    {
        #region Win32

        /// <summary>
        /// Attaches this process to the console of its parent. It returns false when there is no
        /// parent console to attach to, and that result later decides between console output and
        /// message boxes.
        /// </summary>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("kernel32.dll", EntryPoint = "AttachConsole", SetLastError = true)]
        private static extern bool AttachConsole(uint dwProcessId);

        /// <summary>
        /// ATTACH_PARENT_PROCESS, the value (DWORD)-1 that tells AttachConsole to use the parent
        /// process's console rather than a specific process id.
        /// </summary>
        private const uint ATTACHPARENTPROCESS = 0xFFFFFFFF;

        /// <summary>
        /// Calling SetDllDirectory with an empty string removes the current working directory from
        /// the DLL search order for later library loads in this process.
        /// </summary>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern void SetDllDirectory(string lpPathName);

        #endregion

        /// <summary>
        /// An STA thread is needed because this thread shows WPF message boxes and dialogs. The
        /// order inside Main is: mutex, raw argument checks, settings, elevated directory checks,
        /// logging, crash recovery, install-mode decisions, then dispatch.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Make sure none of our DLLs resolve to something from the current working directory
            SetDllDirectory("");

            // On Windows GUI app does not attach to parent process console output, let's hack it
            bool attachedToConsole = AttachConsole(ATTACHPARENTPROCESS);

            // Parse --errfile early so we can capture fatal exceptions
            string errFile = Args.GetValue(args, "--errfile=");

            // Check if we're relaunching as admin or from temp (skip single-instance lock for those)
            bool isRelaunchAsAdmin = args.Contains("--relaunch-as-admin", StringComparer.OrdinalIgnoreCase);
            bool isRelaunchFromTemp = args.Contains("--relaunch-from-temp", StringComparer.OrdinalIgnoreCase);

            // Single-instance mutex: only for normal installation runs, not relaunches
            Mutex singleInstanceMutex = null;
            // A --relaunch-from-temp run takes no mutex and leaves singleInstanceMutex null. A
            // --relaunch-as-admin run uses a separate name, so it does not collide with an
            // instance holding the plain name. The Global\ prefix makes the name visible across
            // all sessions.
            if (!isRelaunchFromTemp)
            {
                string mutexName = isRelaunchAsAdmin
                    ? @"Global\DockerDesktopInstallerElevated"
                    : @"Global\DockerDesktopInstaller";

                // With initiallyOwned true, the thread owns the mutex only when createdNew comes
                // back true. If the name already exists, the existing mutex is opened without
                // ownership, and that is how a second instance is detected.
                singleInstanceMutex = new Mutex(true, mutexName, out var createdNew);
                if (!createdNew)
                {
                    // Closes the handle to the other instance's mutex before leaving, so this
                    // process keeps no reference to it.
                    singleInstanceMutex.Dispose();
                    // This uses the same console-or-message-box rule as the error path at the end
                    // of Main.
                    if (ReportsToConsole(attachedToConsole, Environment.UserInteractive, args))
                    {
                        Console.WriteLine("Another instance of the Docker Desktop Installer is already running. Please wait for it to finish.");
                    }
                    else
                    {
                        MessageBox.Show(
                            "Another instance of the Docker Desktop Installer is already running. Please wait for it to finish.",
                            "Docker Desktop Installer",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    // Returned before any logger exists, so a duplicate run leaves nothing in the
                    // install log.
                    return (int)ExitCode.AlreadyRunning;
                }
            }

            // Stays null until GetLogManager succeeds, which lets the catch block know whether
            // logging has been set up.
            ILogger log = null;
            try
            {
                // Matched case-sensitively, unlike the relaunch flags. It is stripped before
                // InstallerSettings.FromArgs parses the arguments, and the deletion itself happens
                // only after the handler returns normally.
                bool deleteSelf = args.Contains("--remove-self");

                if (deleteSelf)
                {
                    args = args.Where((string a) => a != "--remove-self").ToArray();
                }

                // Help is printed and Success returned before settings are parsed or any elevated
                // directory check runs.
                if (args.Contains("/?") || args.Contains("/help") || args.Contains("--help"))
                {
                    return ShowHelp();
                }

                // Checked on the raw arguments with case-insensitive matching, so
                // --backend=Windows also conflicts. Only the first --backend= argument is
                // inspected, because FirstOrDefault stops at the first match.
                if (args.Contains("--no-windows-containers", StringComparer.InvariantCultureIgnoreCase))
                {
                    string backendArg = args.FirstOrDefault(arg => arg.StartsWith("--backend=", StringComparison.InvariantCultureIgnoreCase));
                    if (backendArg != null)
                    {
                        string backend = backendArg.Substring("--backend=".Length);
                        if (string.Equals(backend, "windows", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Thrown inside the try, so ExitCodeFor maps it to
                            // InstallationArgumentInvalid.
                            throw new InstallerArgumentException("--no-windows-containers cannot be used with --backend=windows");
                        }
                    }
                }

                // Every later decision reads and changes this one settings object.
                InstallerSettings settings = InstallerSettings.FromArgs(args);

                // Runs only for an elevated process. The directory at Paths.CommonApplicationData
                // is created with an administrator owner if it is missing, and is then checked
                // before the rest of the installer uses it.
                if (Identity.IsAdministrator)
                {
                    // ensure metadata (future use) path is created and secured, which folder is hardcoded
                    // in our NPipeSecurity.cs, to do this create as admin as soon as possible
                    string metadataDir = Paths.CommonApplicationData;
                    if (!Directory.Exists(metadataDir))
                    {
                        // we need to ensure that the created directory can be trusted,
                        // in case of attacker who creates directory under ProgramData
                        SecureDirectory.CreateSecureDirectoryWithAdminOwner(metadataDir);
                    }

                    // metadata (future use) path, hardcoded in our NPipeSecurity.cs

                    if (settings.Command != Command.Uninstall && !PermissionUtils.CanBeTrusted(metadataDir))
                    {
                        throw new System.Exception($"For security reasons {metadataDir} must be owned by an elevated account");
                    }

                    // Uninstall skips the ownership check above, but this symlink check runs for
                    // every command, Uninstall included.
                    if (CanonicalizePath.ContainsSymlinks(metadataDir))
                    {
                        throw new System.Exception($"For security reasons {metadataDir} cannot be a symlink.");
                    }
                }

                // Console logging is switched off only when Quiet is set and Unattended is not.
                // For example, a quiet-only run logs to file alone, while quiet plus unattended
                // still writes to the console.
                log = GetLogManager(settings.UISettings.Quiet && !settings.UISettings.Unattended ? ConsoleMode.None : ConsoleMode.Always);

                // Recovery runs only when a state file exists and is not marked Failed. A failed
                // update state is left for other code to act on.
                UpdateState updateState = UpdateStateFile.Read(log);
                if (updateState != null && !updateState.Failed)
                {
                    RecoverFromUpdateState(updateState, log);
                }

                // Early reject: a per-machine installation dir cannot be at the root of a filesystem.
                // This dir becomes the per-user base path (regBasePath) for a per-user install and
                // cannot be under a different user's profile.
                if (!string.IsNullOrEmpty(settings.GlobalOverrides.InstallationDir) &&
                    Paths.IsRoot(settings.GlobalOverrides.InstallationDir))
                {
                    // This runs before the registry is read, so a root path such as C:\ is
                    // rejected whether or not an installation exists. The exception maps to
                    // InstallationArgumentInvalid.
                    throw new InstallerArgumentException(
                        $"The installation directory ({settings.GlobalOverrides.InstallationDir}) cannot be at the root of a filesystem.");
                }

                // A null result means no installation was found. Every later helper accepts null
                // and treats it as a fresh install.
                ExistingInstallation existingInstallation = ExistingInstallation.FromRegistry(settings);

                if (existingInstallation != null)
                {
                    log.Info($"Existing installation found: build={existingInstallation.BuildNumber}, version={existingInstallation.Version}, basePath={existingInstallation.BasePath}");
                }
                else
                {
                    log.Info("No installation found");
                }

                // Needs existingInstallation, because migration recovery tests whether the
                // recorded base path still exists for a per-machine or per-user install.
                RecoverFromMigrationState(existingInstallation, log);

                // Must run before the dialog check. Once it sets User, ShouldShowInstallTypeDialog
                // returns false, so store installs never see the install-type dialog.
                ApplyMsStorePerUserDefault(settings, existingInstallation);

                // Show install type dialog as soon as possible for fresh installs
                if (ShouldShowInstallTypeDialog(settings, existingInstallation, Environment.UserInteractive))
                {
                    // The dialog receives whether the OS is a Home edition, the feature flags
                    // (fetched fail-soft) and whether the hypervisor platform API is reported as
                    // unavailable.
                    InstallTypeDialog dialog = new InstallTypeDialog(
                        new WindowsOsInfo().IsHome,
                        FetchDockerVmmFlags(log),
                        WindowsHypervisorPlatform.Query() == WhpAvailability.ApiUnavailable);
                    // Activating the dialog once it has loaded brings it to the foreground, even
                    // though no other installer window exists yet.
                    dialog.Loaded += (s, e) => dialog.Activate();
                    // ShowDialog returns bool?, so both false and null count as cancel. A cancel
                    // ends the run with Success and installs nothing.
                    if (dialog.ShowDialog() != true)
                    {
                        return ExitCodes.Success;
                    }

                    // Writes the user's choices into settings, and they flow into the fallbacks
                    // below.
                    ApplyInstallTypeChoices(settings, dialog.IsAllUsers, dialog.UseDockerVmm, dialog.UseWSL2,
                        dialog.PerUserBackendChosen, dialog.AllowWindowsContainers, dialog.AddShortcut);
                }

                // Runs after the dialog, so a "docker-vmm" choice made in the dialog or given on
                // the command line on Arm64 is also replaced with "wsl-2".
                ApplyArchitectureBackendFallback(settings, log, RuntimeInformation.OSArchitecture);

                // The query is passed as a method group, so the platform is only queried when all
                // the cheaper conditions already hold.
                ApplyPerUserWhpBackendFallback(settings, existingInstallation, log,
                    RuntimeInformation.OSArchitecture, WindowsHypervisorPlatform.Query);

                // Placed after every step that can set User, so the check sees the final per-user
                // intent.
                RejectPerUserInstallAsLocalSystem(settings, existingInstallation, Identity.IsLocalSystem);

                // True on Home editions or on Arm64. It is only used by the migration eligibility
                // check below.
                bool predateDockerVmmForFresh = new WindowsOsInfo().IsHome
                    || RuntimeInformation.OSArchitecture == Architecture.Arm64;

                MigrationEligibility.Result migrationEligibility = null;
                // Eligibility is computed only for the migration case (--user with a per-machine
                // installation). Otherwise it stays null, and IsUserInstallation reads it only in
                // that same case.
                if (settings.GlobalOverrides.User &&
                    existingInstallation?.FromLocalMachine == true)
                {
                    migrationEligibility = MigrationEligibility.Check(log, predateDockerVmmForFresh);
                }

                int returnValue;
                // Validate bypasses handler resolution entirely, so no wizard, analytics or
                // manifest builder is created for it.
                if (settings.Command == Command.Validate)
                {
                    returnValue = RunValidateCommand(log, existingInstallation);
                }
                else if (IsUserInstallation(settings, existingInstallation, migrationEligibility))
                {
                    // IsUserInstallation may have set MigrateFromAdmin, which makes
                    // ResolvePerUserHandler return the migration handler.
                    ICommandHandler handler = ResolvePerUserHandler(settings, log, existingInstallation);
                    returnValue = handler.Run(settings);
                }
                else
                {
                    // Reached for a per-machine fresh install or an update of a per-machine
                    // installation.
                    ICommandHandler handler = ResolveAdminHandler(settings, log, existingInstallation);
                    returnValue = handler.Run(settings);
                }

                // Not reached when a handler throws, so a failed run keeps the installer file.
                if (deleteSelf)
                {
                    RemoveSelf();
                }

                return returnValue;
            }
            catch (Exception ex)
            {
                // The logger is still null when the failure came before logging was set up, for
                // example from argument conflicts, FromArgs or the elevated directory checks. A
                // second attempt is made in Verbose mode, and its own failure is swallowed so the
                // original error is still reported.
                if (log == null)
                {
                    try { log = GetLogManager(ConsoleMode.Verbose); } catch /* just to be safe */ { }
                }

                if (log != null)
                {
                    log.Error(ex.ToString());
                }

                // A console is used when one is attached, when the session is not interactive or
                // when quiet was requested. Otherwise a message box shows the exception message.
                if (ReportsToConsole(attachedToConsole, Environment.UserInteractive, args))
                {
                    Console.WriteLine(ex.Message);
                }
                else
                {
                    MessageBox.Show(ex.Message, "Docker Desktop installation failed.", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // errFile was parsed before the try, so it is available even when the failure
                // happened during argument handling.
                InstallerErrorFile.Write(errFile, ex);

                // Returns the same mapping used for every exception caught here.
                return ExitCodeFor(ex);
            }
            finally
            {
                // Keeps the Mutex object reachable until Main returns, so the garbage collector
                // cannot finalize it and close its handle while the installer is still running.
                // For a relaunch from temp it is null and this does nothing.
                GC.KeepAlive(singleInstanceMutex);
            }
        }

        /// <summary>
        /// For example, the --no-windows-containers conflict gives InstallationArgumentInvalid,
        /// while an InvalidOperationException or a plain ArgumentException gives GeneralError.
        /// </summary>
        internal static int ExitCodeFor(Exception ex) =>
            ex is InstallerArgumentException ? (int)ExitCode.InstallationArgumentInvalid : (int)ExitCode.GeneralError;

        /// <summary>
        /// Any one condition is enough. A non-interactive session such as a service always reports
        /// to the console, because a message box there could not be answered.
        /// </summary>
        internal static bool ReportsToConsole(bool attachedToConsole, bool userInteractive, string[] args) =>
            attachedToConsole || !userInteractive || InstallerSettings.IsQuiet(args);

        /// <summary>
        /// Called only with a state that is not marked Failed. Each phase either cleans up and
        /// removes the state file, or leaves the file for the update path to resume.
        /// </summary>
        private static void RecoverFromUpdateState(UpdateState state, ILogger logger)
        {
            logger?.Info($"Found update state file (phase: {state.Phase}). Performing crash recovery.");

            switch (state.Phase)
            {
                // Staging and Cleanup are resolved completely here. The leftover directory is
                // removed with errors ignored and the state file is deleted, so the current run
                // continues as if no update had been in progress.
                case UpdatePhase.Staging:
                    logger?.Info("Recovery: deleting partial staging directory");
                    FileSystem.TryToDeleteDirectory(state.StagingPath, ignoreErrors: true);
                    UpdateStateFile.Delete(logger);
                    break;

                case UpdatePhase.Cleanup:
                    logger?.Info("Recovery: deleting leftover backup directory");
                    FileSystem.TryToDeleteDirectory(state.BackupPath, ignoreErrors: true);
                    UpdateStateFile.Delete(logger);
                    break;

                // These phases only log a warning and keep the state file. A phase not listed in
                // this switch also leaves the file untouched.
                case UpdatePhase.Backup:
                case UpdatePhase.Activation:
                case UpdatePhase.Components:
                case UpdatePhase.Validation:
                    logger?.Warning(
                        $"Installer was interrupted during phase {state.Phase}. " +
                        "The previous installation may be in an inconsistent state. " +
                        "Re-running the installer will restore the old version and retry."
                    );
                    // Don't delete the state file — DoUpdate will see it and handle the retry
                    break;
            }
        }

        /// <summary>
        /// Resolves a leftover migration state file against what is actually on disk. Without a
        /// state file it does nothing.
        /// </summary>
        private static void RecoverFromMigrationState(ExistingInstallation existingInstallation, ILogger logger)
        {
            var migrationState = MigrationStateFile.Read(Paths.MigrationStateJson, logger);
            if (migrationState is null)
            {
                return;
            }

            // An installation counts as present only when the registry entry has a non-empty base
            // path and that directory exists. A registry entry whose folder is gone is treated as
            // absent.
            var fromAdminInstallExists =
                existingInstallation is { FromLocalMachine: true } &&
                !string.IsNullOrEmpty(existingInstallation.BasePath) &&
                Directory.Exists(existingInstallation.BasePath);

            var perUserInstallExists =
                existingInstallation is { FromLocalMachine: false } &&
                !string.IsNullOrEmpty(existingInstallation.BasePath) &&
                Directory.Exists(existingInstallation.BasePath);

            // Only two outcomes act here. Clear deletes the stale file and lets the run continue,
            // while SurfaceBrokenAdminError deletes it and aborts. Any other action returned by
            // Decide leaves the file in place.
            switch (MigrationRecovery.Decide(fromAdminInstallExists, perUserInstallExists))
            {
                case MigrationRecoveryAction.Clear:
                    logger?.Info($"Clearing stale migration state (phase: {migrationState.Phase}, failed: {migrationState.Failed}).");
                    MigrationStateFile.Delete(Paths.MigrationStateJson, logger);
                    break;

                case MigrationRecoveryAction.SurfaceBrokenAdminError:
                    logger?.Error($"Migration left no resolvable installation (phase: {migrationState.Phase}, failed: {migrationState.Failed}); surfacing broken-admin error.");
                    MigrationStateFile.Delete(Paths.MigrationStateJson, logger);
                    // The state file was deleted first, so this error appears once. The exception
                    // reaches Main's catch, which shows the message and returns GeneralError.
                    throw new InvalidOperationException("A previous attempt to migrate Docker Desktop to a per-user installation was interrupted after the existing installation was removed. Please re-download and reinstall Docker Desktop.");
            }
        }

        /// <summary>
        /// Translates the install-type dialog result into settings. Per-machine choices set the
        /// backend, the Windows containers opt-out and the shortcut, while per-user choices set at
        /// most the backend and the shortcut.
        /// </summary>
        internal static void ApplyInstallTypeChoices(InstallerSettings settings, bool allUsers, bool useDockerVmm,
            bool useWSL2, bool perUserBackendChosen, bool allowWindowsContainers, bool addShortcut)
        {
            if (allUsers)
            {
                settings.GlobalOverrides.User = false;
                // Docker VMM takes priority over WSL 2, which takes priority over Hyper-V. For
                // example, useDockerVmm false and useWSL2 true gives "wsl-2", and both false gives
                // "hyper-v".
                settings.UISettings.BackendMode = useDockerVmm ? "docker-vmm" : (useWSL2 ? "wsl-2" : "hyper-v");
                settings.UISettings.NoWindowsContainers = !allowWindowsContainers;
                settings.UISettings.NoDesktopShortcut = !addShortcut;
            }
            else
            {
                settings.GlobalOverrides.User = true;
                // When no per-user backend was chosen, BackendMode keeps its prior value, which is
                // null because the dialog is only shown when no backend was given.
                // NoWindowsContainers is never touched on this path.
                if (perUserBackendChosen)
                {
                    // Windows backend and Windows containers are not offered per-user (the
                    // Windows Containers Admin group and the HCS virtual data root cannot be
                    // set up without admin rights), so no backend and no opt-out are forwarded.
                    settings.UISettings.BackendMode = useDockerVmm ? "docker-vmm" : "wsl-2";
                }

                settings.UISettings.NoDesktopShortcut = !addShortcut;
            }
        }

        /// <summary>
        /// Only an explicit "docker-vmm" is replaced. A null backend stays null here and is left
        /// for the code that applies defaults.
        /// </summary>
        internal static void ApplyArchitectureBackendFallback(InstallerSettings settings, ILogger log, Architecture osArchitecture)
        {
            if (osArchitecture == Architecture.Arm64 && settings.UISettings.BackendMode == "docker-vmm")
            {
                log.Info("Docker VMM is not supported on ARM64, using the WSL 2 backend instead");
                settings.UISettings.BackendMode = "wsl-2";
            }
        }

        /// <summary>
        /// Logged as a warning when a per-user fresh install explicitly requests "docker-vmm" but
        /// the hypervisor platform API is unavailable.
        /// </summary>
        internal const string PerUserDockerVmmWithoutWhpMessage =
            "Docker VMM requires the \"Windows Hypervisor Platform\" Windows feature, which is not " +
            "enabled on this machine, and a per-user installation cannot enable it. " +
            "Docker VMM will not start until the feature is enabled by an administrator; " +
            "alternatively, choose the WSL 2 backend.";

        /// <summary>
        /// Applies only to a per-user fresh install on a non-Arm64 machine whose backend is null or
        /// "docker-vmm", and only when the query returns ApiUnavailable, never for any other
        /// answer. An explicit request is kept with a warning, while an unset backend is switched
        /// to "wsl-2".
        /// </summary>
        internal static void ApplyPerUserWhpBackendFallback(InstallerSettings settings,
            ExistingInstallation existingInstallation, ILogger log, Architecture osArchitecture,
            Func<WhpAvailability> queryWhp)
        {
            string mode = settings.UISettings.BackendMode;
            // A null backend counts as Docker VMM for this check. The && chain evaluates queryWhp
            // last, so the query is skipped whenever an earlier condition fails.
            bool backendEffectivelyDockerVmm = mode == null || mode == "docker-vmm";

            // Only the per-user (non-MSI) fresh-install path — the client freshly initialises
            // docker-desktop WSL — and only when WHP is provably absent (never on Unknown).
            bool applies = settings.GlobalOverrides.User
                && existingInstallation == null // fresh install, not an update
                && osArchitecture != Architecture.Arm64
                && backendEffectivelyDockerVmm
                && queryWhp() == WhpAvailability.ApiUnavailable;
            if (!applies)
            {
                return;
            }

            // For example, with mode "docker-vmm" the warning is logged and the value kept. With
            // mode null the code falls through below and sets "wsl-2".
            if (mode == "docker-vmm")
            {
                // The user made an explicit request: keep it, but say the feature is unavailable
                // rather than silently taking it away.
                log.Warning(PerUserDockerVmmWithoutWhpMessage);
                return;
            }

            log.Info("The Windows Hypervisor Platform is not available, using the WSL 2 backend");
            settings.UISettings.BackendMode = "wsl-2";
        }

        /// <summary>
        /// Returns true when any flag that only a per-machine install supports is set. For example,
        /// BackendMode "hyper-v" or "windows" returns true, while null, "wsl-2" and "docker-vmm"
        /// return false.
        /// </summary>
        private static bool HasFlagsIncompatibleWithPerUser(UISettings ui)
        {
            return ui.AlwaysRunService ||
                   (ui.BackendMode != null && ui.BackendMode != "wsl-2" && ui.BackendMode != "docker-vmm") ||
                   ui.AllowedOrg != null ||
                   ui.AdminSettings != null ||
                   ui.HyperVDefaultDataRoot != null ||
                   ui.WindowsContainersDefaultDataRoot != null;
        }

        /// <summary>
        /// Microsoft Store installs are per-user per the MSIX request (package is on PATH and not in %PATH%\..\resources).
        /// Forces --user when no per-machine Docker Desktop is already installed; otherwise the flags are re-validated as usual.
        /// When per-machine Docker already exists, only the user flag is added; the EE-flag rejection still applies and
        /// the dispatch in Main routes the install through the migration path.
        /// </summary>
        internal static void ApplyMsStorePerUserDefault(InstallerSettings settings, ExistingInstallation existingInstallation)
        {
            // Does nothing unless the install came from the store.
            if (!settings.GlobalOverrides.MSStoreInstall)
            {
                return;
            }

            // True when there is no installation or the existing one is per-user. A per-machine
            // installation makes it false, so User is not forced here, and any --user given
            // explicitly is validated later as a migration.
            bool applyPerUserDefault = existingInstallation?.FromLocalMachine != true;
            // The incompatible-flag check runs before User is set, so a store install with a
            // per-machine-only flag fails with InstallationArgumentInvalid instead of being
            // silently downgraded.
            if (applyPerUserDefault && HasFlagsIncompatibleWithPerUser(settings.UISettings))
            {
                throw new InstallerArgumentException("Microsoft Store installs use per-user install mode, which cannot be combined with --always-run-service, --backend (other than wsl-2 or docker-vmm), --allowed-org, --admin-settings, --hyper-v-default-data-root or --windows-containers-default-data-root.");
            }

            if (applyPerUserDefault)
            {
                settings.GlobalOverrides.User = true;
            }
        }

        /// <summary>
        /// The dialog is shown only for a fresh, interactive, non-quiet, non-unattended install
        /// where neither --user nor --backend was given. Any explicit choice skips it.
        /// </summary>
        internal static bool ShouldShowInstallTypeDialog(InstallerSettings settings,
            ExistingInstallation existingInstallation,
            bool isUserInteractive)
        {
            return existingInstallation == null &&
                   isUserInteractive &&
                   !settings.UISettings.Unattended &&
                   !settings.UISettings.Quiet &&
                   !settings.GlobalOverrides.User &&
                   settings.UISettings.BackendMode == null &&
                   settings.Command == Command.Install;
        }

        /// <summary>
        /// Decides the install mode and may set MigrateFromAdmin as a side effect, so it must run
        /// after every settings adjustment. The checks run in order: per-user flag conflicts, then
        /// migration, then the installation-dir match for updates.
        /// </summary>
        internal static bool IsUserInstallation(InstallerSettings settings, ExistingInstallation existingInstallation,
            MigrationEligibility.Result migrationEligibility = null)
        {
            // With --user set, incompatible flags always throw, whatever the existing installation
            // is.
            if (settings.GlobalOverrides.User)
            {
                if (HasFlagsIncompatibleWithPerUser(settings.UISettings))
                {
                    throw new InstallerArgumentException("--always-run-service, --backend (other than wsl-2 or docker-vmm), --allowed-org, --admin-settings, --hyper-v-default-data-root and --windows-containers-default-data-root cannot be used with --user flag");
                }
            }

            // --user combined with an existing per-machine installation requests a migration.
            // Reject the install dir override (the per-user base path comes from
            // LocalAppData; allowing an admin dir here is nonsense) and reject an ineligible
            // source early, since Install at this point doesn't go through MigrationCheckHandler.
            if (settings.GlobalOverrides.User && existingInstallation?.FromLocalMachine == true)
            {
                // For a migration, the per-user base path is not taken from --installation-dir, so
                // any override is rejected.
                if (!string.IsNullOrEmpty(settings.GlobalOverrides.InstallationDir))
                {
                    throw new InstallerArgumentException(
                        "--installation-dir cannot be used when migrating a per-machine installation to a per-user installation.");
                }

                // A null or ineligible result aborts the run. Because this is a plain
                // ArgumentException, ExitCodeFor maps it to GeneralError rather than
                // InstallationArgumentInvalid.
                if (migrationEligibility is null || !migrationEligibility.IsEligible)
                {
                    throw new ArgumentException(
                        migrationEligibility?.ErrorMessage
                        ?? "Cannot migrate this per-machine installation to a per-user installation.");
                }

                // MigrateFromAdmin signals MigrationInstallHandler to drive the in-place
                // migration. Set it here so the install path is unambiguous about intent.
                settings.GlobalOverrides.MigrateFromAdmin = true;
                return true;
            }

            // For an update, an installation dir override has to equal the recorded base path,
            // regardless of case.
            if (!string.IsNullOrEmpty(settings.GlobalOverrides.InstallationDir) &&
                existingInstallation != null &&
                !string.Equals(settings.GlobalOverrides.InstallationDir, existingInstallation.BasePath, StringComparison.OrdinalIgnoreCase))
            {
                // The comparison is an ordinal, case-insensitive string match with no path
                // normalization, so a trailing separator makes otherwise equal paths differ.
                throw new InstallerArgumentException(
                    $"The --installation-dir flag ({settings.GlobalOverrides.InstallationDir}) must match existing installation ({existingInstallation.BasePath}).");
            }

            // For example, no --user with an existing per-user installation returns true (a
            // per-user update), while no --user with no installation returns false (a per-machine
            // install).
            return settings.GlobalOverrides.User || existingInstallation?.FromLocalMachine == false;
        }

        /// <summary>
        /// Text of the exception thrown by RejectPerUserInstallAsLocalSystem.
        /// </summary>
        internal const string PerUserInstallAsLocalSystemMessage =
            "Docker Desktop cannot be installed per-user from the SYSTEM account, as it would be " +
            "installed into the SYSTEM profile instead of a user's profile. Run the installer as " +
            "the user who will use Docker Desktop, or perform a per-machine installation instead.";

        /// <summary>
        /// A per-user installation performed as LocalSystem would land in the SYSTEM profile
        /// (WhoAmI would report SYSTEM), instead of a human's. Some management tools (e.g. VMs
        /// created with Intune) are unconditionally per-user, so refuse an install intent that
        /// is per-user — the install mode is per-user (the already-user path, including via
        /// --user) or the existing installation is per-user (note FromLocalMachine=false can
        /// stem from an MSIX install as well as an evergreen one) — rather than silently producing a
        /// SYSTEM-profile installation.
        /// </summary>
        internal static void RejectPerUserInstallAsLocalSystem(InstallerSettings settings, ExistingInstallation existingInstallation, bool isLocalSystem)
        {
            // An existing per-user installation counts as per-user intent only when it is not
            // MSI-based. A FromLocalMachine false entry with IsMsi true does not trigger the
            // rejection by itself.
            bool perUserInstallIntent =
                settings.GlobalOverrides.User ||
                existingInstallation is { IsMsi: false, FromLocalMachine: false };
            // Only Install is refused. Uninstall and Prepare still run as LocalSystem, and the
            // exception maps to GeneralError.
            if (isLocalSystem && perUserInstallIntent && settings.Command == Command.Install)
            {
                throw new InvalidOperationException(PerUserInstallAsLocalSystemMessage);
            }
        }

        /// <summary>
        /// Reports signature verification of the recorded installation directory to both the log
        /// and the console. It returns Success only when the result is valid, and Failed for a
        /// missing installation, a missing directory, invalid signatures or any exception.
        /// </summary>
        private static int RunValidateCommand(ILogger log, ExistingInstallation existingInstallation)
        {
            if (existingInstallation == null || string.IsNullOrEmpty(existingInstallation.BasePath))
            {
                log.Error("No Docker Desktop installation found.");
                Console.WriteLine("Error: No Docker Desktop installation found.");
                return ExitCodes.Failed;
            }

            if (!Directory.Exists(existingInstallation.BasePath))
            {
                log.Error($"Installation directory does not exist: {existingInstallation.BasePath}");
                Console.WriteLine($"Error: Installation directory does not exist: {existingInstallation.BasePath}");
                return ExitCodes.Failed;
            }

            // The expected certificate thumbprint is printed before verification starts, so it
            // appears even if verification throws.
            var expectedThumbprint = AuthenticodeSignatureChecker.DockerThumbprint;
            log.Info($"Validating signatures in: {existingInstallation.BasePath}");
            log.Info($"Expected certificate thumbprint: {expectedThumbprint}");

            Console.WriteLine($"Validating signatures in: {existingInstallation.BasePath}");
            Console.WriteLine($"Expected certificate thumbprint: {expectedThumbprint}");
            Console.WriteLine();

            try
            {
                // .Result blocks until the asynchronous check finishes. A failure arrives wrapped
                // in an AggregateException, which the catch below reports with the wrapper's
                // message.
                var result = AuthenticodeSignatureChecker.VerifyDirectoryAsync(
                    existingInstallation.BasePath,
                    expectedThumbprint
                ).Result;

                log.Info($"Signature verification results: total={result.TotalFiles}, passed={result.PassedFiles}, failed={result.FailedFiles.Count}, unsigned={result.UnsignedFiles.Count}");

                Console.WriteLine("=".PadRight(70, '='));
                Console.WriteLine("Signature Verification Results");
                Console.WriteLine("=".PadRight(70, '='));
                Console.WriteLine($"Total files checked: {result.TotalFiles}");
                Console.WriteLine($"Passed: {result.PassedFiles}");
                Console.WriteLine($"Failed: {result.FailedFiles.Count}");
                Console.WriteLine($"Unsigned: {result.UnsignedFiles.Count}");
                Console.WriteLine();

                // Only the printed list is shortened; the log receives every failed and unsigned
                // file.
                if (result.IsValid)
                {
                    log.Info("All files passed signature verification");
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("✓ All files passed signature verification");
                    Console.ResetColor();
                    return ExitCodes.Success;
                }
                else
                {
                    foreach (var failed in result.FailedFiles)
                    {
                        log.Error($"Signature verification failed: {failed}");
                    }

                    foreach (var unsigned in result.UnsignedFiles)
                    {
                        log.Error($"Unsigned file: {unsigned}");
                    }

                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("✗ Signature verification failed");
                    Console.ResetColor();
                    Console.WriteLine();

                    if (result.FailedFiles.Count > 0)
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine($"Failed files ({result.FailedFiles.Count}):");
                        Console.ResetColor();
                        foreach (var failed in result.FailedFiles.Take(20))
                        {
                            Console.WriteLine($"  - {failed}");
                        }
                        // For example, with 23 failed files the first 20 are listed, followed by
                        // "... and 3 more". Unsigned files are capped the same way.
                        if (result.FailedFiles.Count > 20)
                        {
                            Console.WriteLine($"  ... and {result.FailedFiles.Count - 20} more");
                        }
                        Console.WriteLine();
                    }

                    if (result.UnsignedFiles.Count > 0)
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine($"Unsigned files ({result.UnsignedFiles.Count}):");
                        Console.ResetColor();
                        foreach (var unsigned in result.UnsignedFiles.Take(20))
                        {
                            Console.WriteLine($"  - {unsigned}");
                        }
                        if (result.UnsignedFiles.Count > 20)
                        {
                            Console.WriteLine($"  ... and {result.UnsignedFiles.Count - 20} more");
                        }
                    }

                    // Failed is returned when any file failed or is unsigned, even though the
                    // summary was printed successfully.
                    return ExitCodes.Failed;
                }
            }
            catch (Exception ex)
            {
                log.Error($"Error during validation: {ex}");
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"Error during validation: {ex.Message}");
                Console.ResetColor();
                return ExitCodes.Failed;
            }
        }

        /// <summary>
        /// Writes usage text to the console and returns Success. It runs before settings parsing,
        /// so it works even when other arguments are invalid.
        /// </summary>
        private static int ShowHelp()
        {
            string exe = AppDomain.CurrentDomain.FriendlyName;
            Console.Write("Installs Docker Desktop\n");
            Console.Write("\n");
            Console.Write($"\"{exe}\" install [--quiet] [--accept-license] [--backend=wsl-2 | --backend=hyper-v | --backend=windows | --backend=docker-vmm] [--allowed-org=<org name>]\n");
            Console.Write("\n");
            Console.Write($"\"{exe}\" validate\n");
            Console.Write("  Validates Authenticode signatures of all files in the current installation\n");
            Console.Write("\n");
            Console.Write("--quiet\t\t\t  Suppresses information output when running the installer\n");
            Console.Write("--accept-license\t  Accepts the Docker Subscription Service Agreement now, rather than requiring it to be accepted when the application is first run\n");
            Console.Write("--no-windows-containers\t  Disables Windows containers integration (cannot be used with --backend=windows)\n");
            Console.Write("--allowed-org=<org name>  Requires the user to sign in and be part of the specified Docker Hub organization when running the application\n");
            Console.Write("--backend=<backend name>  Selects the default backend to use for Docker Desktop, hyper-v, windows, docker-vmm or wsl-2. If omitted, docker-vmm is used where it is the default for new installations (x64 only), otherwise wsl-2.\n");
            Console.Write("--always-run-service  Keep service always running, so regular users can switch to windows containers or hyper-v without being prompted for admin rights\n");
            Console.Write("--installation-dir=<path> Changes the default installation location (C:\\Program Files\\Docker\\Docker)\n");
            Console.Write("--hyper-v-default-data-root=<path> Changes the default hyper-v VM disk location\n");
            Console.Write("--windows-containers-default-data-root=<path> Changes the default windows containers data root\n");
            Console.Write("--wsl-default-data-root=<path> Changes the default wsl data location\n");
            Console.Write("--admin-settings=<json> Used as admin settings for hardened desktop (needs to use --allowed-org and specify a business tier org)\n");
            Console.Write("--proxy-http-mode=<mode> HTTP Proxy mode, system (default) or manual\n");
            Console.Write("--override-proxy-http=<URL> URL of the HTTP proxy that must be used for outgoing HTTP requests\n");
            Console.Write("--override-proxy-https=<URL> URL of the HTTP proxy that must be used for outgoing HTTPS requests\n");
            Console.Write("--override-proxy-exclude=<hosts/domains> Bypass proxy settings for these hosts & domains, comma-separated list\n");
            Console.Write("--override-proxy-pac=<URL> URL of the Proxy Auto-Configuration (PAC) file that defines the proxy settings\n");
            Console.Write("--override-proxy-embedded-pac=<PAC Script> Specifies an embedded PAC (Proxy Auto-Config) script\n");
            Console.Write("--proxy-enable-kerberosntlm Enables Kerberos/NTLM proxy authentication\n");
            return ExitCodes.Success;
        }

        /// <summary>
        /// Starts a detached cmd.exe that deletes this executable after a short delay, because a
        /// running executable cannot delete its own file. It returns right away and does not wait
        /// for the command.
        /// </summary>
        private static void RemoveSelf()
        {
            string currentFile = Process.GetCurrentProcess().MainModule.FileName;
            // choice /T 3 /D Y waits three seconds and then answers Y with no input. That gives
            // this process time to exit before del runs.
            string cmd = $"/C choice /C Y /N /D Y /T 3 & del /F /Q \"{currentFile}\"";
            string dir = new FileInfo(currentFile).DirectoryName;
            // A count of 1 means the directory holds nothing but this executable, so the directory
            // is removed after the file. Subdirectories are not counted by GetFiles.
            if (new DirectoryInfo(dir).GetFiles().Count() == 1)
            {
                cmd = $"{cmd} & rmdir \"{dir}\"";
            }
            var startInfo = new ProcessStartInfo
            {
                Arguments = cmd,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "cmd.exe",
            };
            // The Process returned here is not kept or awaited. Main returns its exit code right
            // after this call.
            Process.Start(startInfo);
        }

        /// <summary>
        /// Builds the handler for a per-user run, sharing a per-user manifest builder among all
        /// commands. Validate and any other command reaching here throw InvalidOperationException.
        /// </summary>
        internal static ICommandHandler ResolvePerUserHandler(InstallerSettings settings, ILogger log, ExistingInstallation existingInstallation)
        {
            SetupResolve(settings, log, out Version version, out AnalyticsApi analytics, out IWizardVisualStateCallback ui, out ProcessEnvironmentDetector processEnvironmentDetector);
            var manifestBuilder = new PerUserManifestBuilder(version);

            switch (settings.Command)
            {
                case Command.Install:
                    if (settings.GlobalOverrides.MigrateFromAdmin)
                    {
                        // A migration needs both the per-machine manifest builder, to remove the
                        // old layout, and the per-user one, to install the new layout.
                        return new MigrationInstallHandler(processEnvironmentDetector, ui, analytics, existingInstallation, new AdminManifestBuilder(version), manifestBuilder, version, new WindowsOsInfo());
                    }
                    return new PerUserInstallHandler(ui, analytics, existingInstallation, version, new WindowsOsInfo(), manifestBuilder);
                case Command.Uninstall:
                    return new PerUserUninstallHandler(processEnvironmentDetector, ui, analytics, existingInstallation, manifestBuilder);
                case Command.Prepare:
                    return new PrepareHandler(ui, analytics, manifestBuilder, existingInstallation);
                default:
                    throw new InvalidOperationException($"Unknown command {settings.Command}");
            }
        }

        /// <summary>
        /// Per-machine counterpart of ResolvePerUserHandler. It uses AdminManifestBuilder, has no
        /// migration branch, and also throws for any other command.
        /// </summary>
        internal static ICommandHandler ResolveAdminHandler(InstallerSettings settings, ILogger log, ExistingInstallation existingInstallation)
        {
            SetupResolve(settings, log, out Version version, out AnalyticsApi analytics, out IWizardVisualStateCallback ui, out ProcessEnvironmentDetector processEnvironmentDetector);
            var manifestBuilder = new AdminManifestBuilder(version);

            switch (settings.Command)
            {
                case Command.Install:
                    return new AdminInstallHandler(processEnvironmentDetector, ui, analytics, existingInstallation, version, new WindowsOsInfo(), manifestBuilder);
                case Command.Uninstall:
                    return new AdminUninstallHandler(processEnvironmentDetector, ui, analytics, existingInstallation, manifestBuilder);
                case Command.Prepare:
                    return new PrepareHandler(ui, analytics, manifestBuilder, existingInstallation);
                default:
                    throw new InvalidOperationException($"Unknown command {settings.Command}");
            }
        }

        /// <summary>
        /// Creates the objects shared by every handler: version, analytics, the user interface and
        /// the process environment detector.
        /// </summary>
        private static void SetupResolve(InstallerSettings settings, ILogger log, out Version version, out AnalyticsApi analytics, out IWizardVisualStateCallback ui, out ProcessEnvironmentDetector processEnvironmentDetector)
        {
            version = new Version();
            analytics = new AnalyticsApi(
                log,
                settings,
                new TrackingSettings(new TrackingIdCreator()),
                version);
            // Quiet runs get the console UI, constructed with the inverse of Unattended. Otherwise
            // the wizard is constructed with true when the run is unattended or
            // AutoCloseAndStartDocker is set.
            ui = settings.UISettings.Quiet ? new ConsoleWizardUI(!settings.UISettings.Unattended) : (IWizardVisualStateCallback)new Wizard(settings.UISettings.Unattended || settings.UISettings.AutoCloseAndStartDocker);
            processEnvironmentDetector = new ProcessEnvironmentDetector();
        }

        /// <summary>
        /// Used only to feed the install-type dialog. If building the tracking id, the version or
        /// the lookup throws, the flags fall back to Off on Arm64 and Offered elsewhere.
        /// </summary>
        private static DockerVmmFlags FetchDockerVmmFlags(ILogger log)
        {
            // Fail soft: the installer works offline and must never block on an unreachable
            // flag configuration service.
            try
            {
                string trackingId = new TrackingSettings(new TrackingIdCreator()).Id;
                Version version = new Version();
                // The producer string is the major, minor and patch numbers joined with dots, for
                // example 4.30.0.
                string producer = $"{version.Major}.{version.Minor}.{version.Patch}";
                return DockerVmmFeatureFlags.Fetch(log, trackingId, producer);
            }
            catch (Exception ex)
            {
                log.Info("Could not prepare the Docker VMM flag lookup: " + ex.Message);
                return RuntimeInformation.OSArchitecture == Architecture.Arm64 ?
                    DockerVmmFlags.Off : DockerVmmFlags.Offered;
            }
        }

        /// <summary>
        /// Initializes the logging system with the install log file and the requested console mode,
        /// then returns a logger named "Installer". Main calls it a second time in Verbose mode
        /// when the first setup never happened.
        /// </summary>
        private static Logger GetLogManager(ConsoleMode consoleMode)
        {
            Logger.Initialize(Docker.Core.Paths.InstallLogFilename, consoleMode);
            return new Logger("Installer");
        }
    }
}

/*
 * Starts the desktop application by putting the process in a job, setting up logging from the
 * command-line options, building the dependency container and then passing a fixed series of
 * gates: an access check, an enterprise license, the admin settings file, migration,
 * single-instance, and version packs. Each failed gate returns early with an exit code, and a
 * second instance instead asks the running one to open its container view. Only after every gate
 * passes are command-line setting overrides saved and the backend, heartbeats and analytics
 * started. Control then goes to the tray message loop. Unhandled exceptions are logged, printed
 * and shown, and ApplicationSingleton.Release is called on every return path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using System.Windows.Forms;
using Docker.ApiServices.Analytics;
using Docker.ApiServices.Crash;
using Docker.ApiServices.Kubernetes;
using Docker.ApiServices.Licensing;
using Docker.ApiServices.StateMachines;
using Docker.ApiServices.UserPrompts;
using Docker.ApiServices.VersionPacks;
using Docker.Core;
using Docker.Core.Cli;
using Docker.Core.Di;
using Docker.Core.GoBackend;
using Docker.Core.Licensing;
using Docker.Engines;
using Docker.ManagedProcesses;
using Docker.Systray;
using Docker.WPF;
using Application = System.Windows.Application;

namespace Docker
{
    /// <summary>
    ///     Main program
    /// </summary>
    static class Program
    {
        /// <summary>
        ///     The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Run's result becomes the process exit code, and Environment.Exit ends the process
            // even if foreground threads started during Run are still alive.
            Environment.Exit(Run(args));
        }

        /// <summary>
        /// Deletes the client config file when it exists and is at most two bytes long, which
        /// covers both an empty file and one holding only {}. Any failure is only logged as a
        /// warning, so startup goes on.
        /// </summary>
        private static void CheckDockerClientConfigFile(Logger logger)
        {
            try
            {
                var dockerClientConfigFile = new FileInfo(Paths.DockerClientConfigFile);
                // If the config file contains nothing more than {} then simply delete it.
                if (dockerClientConfigFile.Exists && dockerClientConfigFile.Length <= 2)
                {
                    dockerClientConfigFile.Delete();
                }
            }
            catch (Exception ex)
            {
                logger.Warning($"Failed to fix docker config file: {ex}");
            }
        }

        /// <summary>
        /// Configures the scan tool from its executable path on a best-effort basis: any exception
        /// becomes a warning and startup carries on.
        /// </summary>
        private static void CheckDockerScanConfigFile(Logger logger)
        {
            try
            {
                ScanOptionsLoader.Configure(Paths.SnykExe);
            }
            catch (Exception ex)
            {
                logger.Warning($"Failed to configure docker scan: {ex}");
            }
        }

        private static int Run(IReadOnlyCollection<string> args)
        {
            // Assigns the current process to a new Job before the try block, so this happens even
            // if every later step throws.
            new Job().AddProcess(Process.GetCurrentProcess().Handle);
            // These two are declared outside the try so the catch block can use whatever was
            // created before the failure; either may still be null there.
            Logger gLogger = null;
            ErrorReportWindow gErrorReportWindow = null;
            try
            {
                // Fixing the culture to en-US keeps number and date formatting during startup
                // independent of the user's regional settings.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                CommandLineOptions cliOptions = new CommandLineOptions(args);

                string logDirectory = cliOptions.LogDirectory;
                // A null or whitespace log directory falls back to the default log file; otherwise
                // the log is log.txt in that directory, for example C:\logs gives C:\logs\log.txt.
                var logPath = string.IsNullOrWhiteSpace(logDirectory)
                    ? Paths.LogFilename
                    : Path.Combine(logDirectory, "log.txt");

                Logger.Initialize(logPath, ConsoleMode.Off);
                var logger = new Logger("GUI");
                gLogger = logger;
                logger.Info("Starting...");

                CheckDockerClientConfigFile(logger);
                CheckDockerScanConfigFile(logger);

                // OnExplicitShutdown keeps the WPF Application alive when its last window closes;
                // the main loop here is the WinForms tray loop started at the end.
                var wpf = new Application {ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown};
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

                // Every service below is resolved by type from this container; the module is given
                // the logger and the raw arguments.
                var di = new Singletons(new DockerModule(logger, args));

                // Start the analytics client immediately so we don't miss any events
                di.Get<IAnalytics>();
                // The returned instances are discarded, so only their creation inside the
                // container matters at this point.
                di.Get<EngineStateListener>();

                AccessDeniedNotifier accessDeniedNotifier = di.Get<AccessDeniedNotifier>();
                bool hasAccess = accessDeniedNotifier.CheckAccess();
                // A denied access check ends startup before any license, settings or UI work.
                if (!hasAccess)
                {
                    logger.Error("Access denied to Docker. Exiting.");
                    return ErrorCode.AccessDenied;
                }

                ILicenseStore licenseStore = di.Get<ILicenseStore>();
                License license = null;
                // Only enterprise editions need a license. A null license from the checker ends
                // startup with exit code 9; otherwise the license is stored and the expiry checker
                // is started.
                if (di.Get<IEdition>().IsEnterprise())
                {
                    GuiLicenseChecker guiLicenseChecker = di.Get<GuiLicenseChecker>();
                    license = guiLicenseChecker.CheckEnterpriseLicense(
                        cliOptions.LicenseFilePath, cliOptions.Unattended);
                    if (license == null)
                    {
                        return 9;
                    }

                    licenseStore.License = license;

                    LicenseExpiryChecker licenseExpiryChecker = di.Get<LicenseExpiryChecker>();
                    licenseExpiryChecker.Start();
                }

                var loader = di.Get<EnterpriseConfigurationFileLoader>();
                // Each of the two errors from reading the admin settings shows a message box and
                // returns its own exit code. The IncompatibleAdminSettingsException catch must
                // stay before the general Exception catch, or C# rejects it as unreachable.
                try
                {
                    loader.CheckJson();
                }
                catch (IncompatibleAdminSettingsException)
                {
                    AdminFileErrorBox.ShowOk("The data couldn't be read because the version is not compatible.\n\n" +
                                             "Contact your administrator for details.\n" +
                                             "More information: https://docs.example/ee/desktop/admin/configure/windows-admin/#from-version-1-to-2");
                    logger.Error("Administrator settings configuration file version mismatch");
                    return ErrorCode.IncompatibleAdminSettings;
                }
                catch (Exception e)
                {
                    AdminFileErrorBox.ShowOk("The data couldn't be read because it isn't in the correct format.\n\n" +
                                             " Contact your administrator for details.");
                    logger.Error(e.Message);
                    return ErrorCode.CorruptAdminSettings;
                }

                // Migrate settings
                var appMigrator = di.Get<AppMigrator>();
                try
                {
                    // The async migration is waited on synchronously. On failure only the
                    // exception message is logged, and startup ends with MigrationFailure.
                    appMigrator.MigrateAsync().GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    logger.Error(e.Message);
                    return ErrorCode.MigrationFailure;
                }

                // Only the first instance gets past this check. A later one posts to the running
                // instance over the named pipe, logs any non-success status and exits with
                // FrontEndRunning.
                bool isAppSingleton = ApplicationSingleton.Start();
                if (!isAppSingleton)
                {
                    logger.Info("An instance is already running. Launching the container view.");

                    var httpClient = new HttpOverStream.NamedPipe.NamedPipeHttpClientBuilder("dockerWebApiServer").Build();
                    // .Result blocks until the request completes, and an exception thrown here
                    // reaches the outer catch.
                    var response = httpClient.PostAsync("electron/containers", null).Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        logger.Error("Unexpected HTTP response: " + response);
                    }

                    return ErrorCode.FrontEndRunning;
                }

                new DockerClientEnvironmentChecker().Check();
                // A leftover file at the service pipe path is removed before the backend starts at
                // the Start call below; a failed delete is only logged.
                if (File.Exists(Paths.ServiceNamedPipe))
                {
                    try
                    {
                        File.Delete(Paths.ServiceNamedPipe);
                    }
                    catch
                    {
                        logger.Warning("Error deleting file at " + Paths.ServiceNamedPipe);
                    }
                }

                // Once this window exists, the outer catch reports failures through it instead of
                // the plain dialog.
                gErrorReportWindow = di.Get<ErrorReportWindow>();
                gErrorReportWindow.SetEngines(di.Get<IEngines>(), di.Get<IGoBackendClient>());

                di.Get<FeedbackWindow>();
                di.Get<Diagnostics>();

                ISettingsLoader settingsLoader = di.Get<ISettingsLoader>();

                AppStartupMessages appStartupMessages = di.Get<AppStartupMessages>();
                appStartupMessages.CheckForDeprecation();

#pragma warning disable 618
                if (cliOptions.UseWSL2.HasValue)
                {
                    settingsLoader.SaveChanges(a =>
                    {
                        a.WslEngineEnabled = cliOptions.UseWSL2.Value;
                    });

                    if (!cliOptions.UseWSL2.Value)
                    {
                        settingsLoader.SaveChanges(s => s.SkipUpdateToWSLPrompt = true);
                    }
                }
#pragma warning restore 618

                // Any StartEngine value other than Windows saves UseWindowsContainers as false.
                if (cliOptions.StartEngine.HasValue)
                {
                    settingsLoader.SaveChanges(a =>
                    {
                        a.UseWindowsContainers = cliOptions.StartEngine == ContainerEngineMode.Windows;
                    });
                }

                // The backend is started only after the command-line overrides above have been
                // saved.
                di.Get<IGoBackendProcess>().Start();

                var settings = settingsLoader.Get();
                TrackingSettings trackingSettings = di.Get<TrackingSettings>();
                trackingSettings.LogShouldTrack(settings.AnalyticsEnabled);

                // The analytics client was created at the start, but it identifies the user and
                // tracks the start event only here, after tracking settings are logged.
                di.Get<IAnalytics>().Identify();
                di.Get<IAnalytics>().Track(AnalyticEvents.DesktopStarted);

                Heartbeat heartbeat = di.Get<Heartbeat>();
                heartbeat.Start();

                di.Get<DailyHeartbeat>().Start();

                Engines.Engines engines = di.Get<Engines.Engines>();
                engines.ElectronWindows = di.Get<ElectronWindows>();

                di.Get<VersionPacksHelper>().SetEngines(engines);
                string errors = di.Get<VersionPacksChecker>().CheckVersionPacks();
                // A non-empty result holds one line per invalid pack. It is always logged, shown
                // in a dialog only when not unattended, and it ends startup.
                if (errors != "")
                {
                    logger.Error(errors);
                    if (!cliOptions.Unattended)
                    {
                        ErrorMessageBox.ShowOk("Invalid version packs", errors);
                    }
                    return ErrorCode.IncompatibleVersionPack;
                }

                var app = di.Get<Docker.App>();
                app.Initialize(di);

                di.Get<ICliOptionsLoader>().Get();
                di.Get<KubernetesStateNotifier>();

                // This actually runs the GUI
                var systray = di.Get<Docker.Systray.Systray>();
                // Runs the WinForms message loop on this STA thread with the tray object until the
                // loop ends; only then does Run return NoError.
                System.Windows.Forms.Application.Run(systray);

                return ErrorCode.NoError;
            }
            catch (Exception e)
            {
                // The detailed message goes to the log if logging was already initialized, and
                // always to the console.
                string msg = new ExceptionMessageFormatter(e).GetDetailedMessage();
                gLogger?.Error(msg);
                Console.Write(msg);

                // Options are parsed again because cliOptions is scoped to the try block. In
                // unattended mode no UI is shown and 1 is returned.
                bool isUnattended = new CommandLineOptions(args).Unattended;
                if (isUnattended)
                {
                    return 1;
                }

                if (gErrorReportWindow != null)
                {
                    gErrorReportWindow.Show(e, "Docker failed to initialize");
                }
                else
                {
                    DialogBox.Show("Docker failed to initialize", e.Message, "Docker failed to initialize");
                }

                return 1;
            }
            finally
            {
                ApplicationSingleton.Release();
            }
        }
    }
}

/*
 * Runs the preparation command. It requires a PrepareDir override, then drives a PrepareWorkflow
 * through the wizard UI and returns its exit code; the workflow is built from the package, the
 * current user's registry hive, the manifest builder and the existing installation.
 */
using Docker.Core;
using Docker.Core.Logging;
using Docker.Installer.Analytics;
using Microsoft.Win32;

namespace Docker.Installer.Cmd
{
    internal class PrepareHandler : ICommandHandler
    {
        private readonly IAnalytics _analytics;
        private readonly ExistingInstallation _existingInstallation;
        private readonly IWizardVisualStateCallback _wizardUi;
        private readonly IManifestBuilder _manifestBuilder;
        private readonly ILogger _logger = new Logger(typeof(PrepareHandler));

        public PrepareHandler(IWizardVisualStateCallback wizardUi, IAnalytics analytics, IManifestBuilder manifestBuilder, ExistingInstallation existingInstallation)
        {
            _wizardUi = wizardUi;
            _analytics = analytics;
            _manifestBuilder = manifestBuilder;
            _existingInstallation = existingInstallation;
        }

        public int Run(InstallerSettings settings)
        {
            _logger.Info("Running preparation");

            // A missing or empty PrepareDir is logged and ends with Failed before any workflow is
            // created.
            if (string.IsNullOrEmpty(settings.GlobalOverrides.PrepareDir))
            {
                _logger.Error("PrepareDir must be specified in InstallerSettings for preparation");
                return ExitCodes.Failed;
            }

            var workflow = new PrepareWorkflow(settings.InstallSettings.Package, _analytics, Registry.CurrentUser, settings, _manifestBuilder, _existingInstallation);

            // SetStateMachine must come before Start, whose result is returned.
            _wizardUi.SetStateMachine(workflow);
            return _wizardUi.Start();
        }
    }
}

/*
 * Tells the user which required Windows features are missing after a backend install fails, then
 * acts on their answer. AskToUser gets a decision from AskToUserIfShouldQuit. That method shows a
 * message box whose text comes from GetFeaturesNotEnabledMessage. AskToUser then either runs the
 * quit action or starts enabling the WSL 2 backend. SetQuitAction must be called before AskToUser
 * can reach the Quit branch, because _quitAction is invoked without a check.
 */
using System;
using System.Linq;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.Services.SettingsServices;
using Docker.Core;
using Docker.Core.Backend;
using Docker.Core.Features;
using Docker.WPF;

namespace Docker.Notifications
{
    public class BackendInstallFeatureExceptionReplier : IBackendInstallFeatureExceptionReplier
    {
        /// <summary>
        /// The switcher is taken as a factory, so it is resolved only when the user picks the
        /// retry, not at construction.
        /// </summary>
        public BackendInstallFeatureExceptionReplier(IEdition edition, Func<IWSLBackendSwitcher> backendSwitcherProvider)
        {
            _edition = edition;
            _backendSwitcherProvider = backendSwitcherProvider;
        }

        /// <summary>
        /// Sets the Quit action.
        /// </summary>
        public void SetQuitAction(Action action)
        {
            _quitAction = action;
        }

        /// <summary>
        /// Ask to user to retry switching to WSL 2 backend or quits the app
        /// </summary>
        public void AskToUser(BackendInstallFeatureException exception)
        {
            // There are only two outcomes: every path ends in Quit unless the exception suggested
            // WSL 2 and the user accepted.
            var userDecision = AskToUserIfShouldQuit(exception);
            switch (userDecision)
            {
                case UserDecision.Quit:
                    _quitAction();
                    break;

                case UserDecision.RetryWithWSL2:
                    // EnableAsync is not awaited, so this returns at once; a failure during the
                    // switch is logged through _logger and not rethrown.
                    _backendSwitcherProvider().EnableAsync().LogAndSwallowException(_logger);
                    break;
            }
        }

        /// <summary>
        /// Ask to user to quit, with messaging depending on the state of the
        /// machine
        /// </summary>
        private UserDecision AskToUserIfShouldQuit(BackendInstallFeatureException exception)
        {
            if (exception.SuggestWSL2)
            {
                // A true result from the two-button box is read as the switch choice; any other
                // answer means Quit.
                var retry = QuitMessageBox.ShowCustom(GetFeaturesNotEnabledMessage(exception), "Switch to WSL 2", "Quit");
                return retry ? UserDecision.RetryWithWSL2 : UserDecision.Quit;
            }

            // Without a WSL 2 suggestion the box has a single button, labelled Quit when
            // Containers is missing and OK otherwise; either way the caller quits.
            var buttonText = exception.Features.Contains(Feature.Containers) ? "Quit" : "OK";
            QuitMessageBox.ShowCustomLabel(GetFeaturesNotEnabledMessage(exception), buttonText);
            return UserDecision.Quit;
        }

        private string GetFeaturesNotEnabledMessage(BackendInstallFeatureException exception)
        {
            // Enterprise editions get a fixed message naming both features, whatever the exception
            // lists.
            if (_edition.IsEnterprise())
            {
                return
                    "Hyper-V and Containers Windows features are both required." +
                    Environment.NewLine +
                    "Contact your administrator to enable these features, and then reboot before running Docker Desktop.";
            }

            // A missing Containers feature takes precedence over the generic text and gives the
            // PowerShell command that enables Hyper-V and Containers together.
            if (exception.Features.Contains(Feature.Containers))
            {
                var containersMsg = "Containers feature is disabled. Enable it using the PowerShell script (in an administrative PowerShell) and restart your computer before using Docker Desktop: " + Environment.NewLine;
                containersMsg += Environment.NewLine;
                containersMsg += "Enable-WindowsOptionalFeature -Online -FeatureName $(\"Microsoft-Hyper-V\", \"Containers\") -All";
                return containersMsg;
            }

            // generate the text messages
            var text = string.Join(" and ", exception.Features.Select(feature => feature.Description));
            // For example, two missing features described as A and B give "Required Windows
            // feature(s) not enabled: A and B.", followed by the question or the exit notice that
            // matches SuggestWSL2.
            var notEnabled = exception.SuggestWSL2 ? "Switch to WSL 2 based engine?" : "Docker Desktop will exit.";
            var msg = "Required Windows feature(s) not enabled: " + text + "." + Environment.NewLine +
                      notEnabled + Environment.NewLine;

            // The Hyper-V help line is appended only when HyperV is among the missing features.
            if (exception.Features.Contains(Feature.HyperV))
            {
                msg +=
                    Environment.NewLine +
                    "To enable Hyper-V: https://docs.microsoft.com/en-us/virtualization/hyper-v-on-windows/quick-start/enable-hyper-v";
            }

            return msg;
        }

        private enum UserDecision
        {
            Quit,
            RetryWithWSL2
        }

        private readonly IEdition _edition;

        private readonly Func<IWSLBackendSwitcher> _backendSwitcherProvider;

        private Action _quitAction;
        /// <summary>
        /// Created here rather than injected; it is used only for the background backend switch.
        /// </summary>
        private ILogger _logger = new Logger(typeof(BackendInstallFeatureExceptionReplier));
    }
}

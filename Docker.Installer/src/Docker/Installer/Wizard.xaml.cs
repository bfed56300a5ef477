/*
 * Hosts a state machine in a modal window and acts as its visual callback. Loading the window
 * starts the machine; the machine pushes a progress object or a final message back through the
 * callback methods, which marshal onto the UI thread. _running and _cts tie the machine's run to
 * the window's close and Cancel buttons, and the exit code is read after ShowDialog returns.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;

namespace Docker.Installer
{
    /// <summary>
    /// The installer's window: it runs the state machine, shows its progress, then its success or
    /// failure. With autoClose it closes by itself once the state machine is done.
    /// </summary>
    public partial class Wizard : Window, IWizardVisualStateCallback
    {
        private readonly bool _autoClose;
        private CancellationTokenSource _cts;
        private IWizardStateMachine _stateMachine;
        private Action _onForceUpdate;
        private Action _onDismiss;
        private bool _running;
        /// <summary>
        /// Stays Cancelled when the window closes before ProcessAsync has returned a code.
        /// </summary>
        private int _exitCode = ExitCodes.Cancelled;

        public Wizard(bool autoClose)
        {
            _autoClose = autoClose;
            InitializeComponent();
            Loaded += (s, e) => RunStateMachine();
            Closing += OnClosing;
        }

        public void SetStateMachine(IWizardStateMachine stateMachine)
        {
            _stateMachine = stateMachine;
        }

        /// <summary>
        /// Shows the window until it is closed and returns the state machine's result.
        /// </summary>
        public int Start()
        {
            // Must come before ShowDialog, because loading the window starts ProcessAsync, which
            // reports through this callback.
            _stateMachine.Initialize(this);
            Title = _stateMachine.Title;
            ShowDialog();
            return _exitCode;
        }

        public void SetProgressState(WizardProgress progress)
        {
            // Marshalled to the UI thread because steps can report from worker threads, as
            // UnpackArtifactsStep does inside Task.Run.
            Dispatcher.Invoke(() =>
            {
                DataContext = progress;
                progressPanel.Visibility = Visibility.Visible;
                messagePanel.Visibility = Visibility.Collapsed;
            });
        }

        public void SetSuccessMessage(string version, string message, Action onForceUpdate = null)
        {
            // Restart takes precedence over sign-out, so only one hint is added.
            if (InstallSideEffects.MustRestart)
            {
                message += "\n\nRestart Windows to complete the installation.";
            }
            else if (InstallSideEffects.MustLogoff)
            {
                message += "\n\nSign out of Windows and back in to complete the installation.";
            }
            ShowMessage(version, message, null, onForceUpdate, null);
        }

        public void SetFailureMessage(string version, string message, string details, Action onDismiss = null)
        {
            ShowMessage(version, message, details, null, onDismiss);
        }

        public void CloseWithoutConfirm()
        {
            Dispatcher.Invoke(() =>
            {
                // _running is cleared before Close so that OnClosing lets the window close without
                // asking for confirmation.
                _cts?.Cancel();
                _running = false;
                Close();
            });
        }

        public bool AskForConfirmation(string message, string title)
        {
            return Dispatcher.Invoke(() =>
                MessageBox.Show(this, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
        }

        /// <summary>
        /// Started from Loaded and again from OnForce; each run gets a fresh token source.
        /// </summary>
        private async void RunStateMachine()
        {
            _running = true;
            _cts = new CancellationTokenSource();
            closeButton.Content = "Cancel";
            try
            {
                _exitCode = await _stateMachine.ProcessAsync(_cts.Token);
            }
            catch (Exception e)
            {
                _exitCode = ExitCodes.Error;
                // Reuses the version already on screen, since the state machine's version is not
                // reachable here.
                SetFailureMessage(versionText.Text, "Installation failed", e.Message);
            }
            _running = false;
            closeButton.Content = "Close";
            if (_autoClose)
            {
                // Runs OnClosing, which now finds _running false and invokes any dismiss callback.
                Close();
            }
        }

        private void ShowMessage(string version, string message, string details, Action onForceUpdate, Action onDismiss)
        {
            Dispatcher.Invoke(() =>
            {
                // Replaces both callbacks, so a failure message clears a force action left from an
                // earlier success message.
                _onForceUpdate = onForceUpdate;
                _onDismiss = onDismiss;
                versionText.Text = version;
                messageText.Text = message;
                detailsText.Text = details ?? "";
                detailsText.Visibility = string.IsNullOrEmpty(details) ? Visibility.Collapsed : Visibility.Visible;
                forceButton.Visibility = onForceUpdate == null ? Visibility.Collapsed : Visibility.Visible;
                progressPanel.Visibility = Visibility.Collapsed;
                messagePanel.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Runs the forcing callback, then the state machine again in this same window.
        /// </summary>
        private void OnForce(object sender, RoutedEventArgs e)
        {
            var force = _onForceUpdate;
            // Cleared before invoking so a second click cannot run the callback twice.
            _onForceUpdate = null;
            forceButton.Visibility = Visibility.Collapsed;
            force?.Invoke();
            RunStateMachine();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// While the state machine runs, closing asks to cancel it and waits for it to stop;
        /// afterwards it runs the dismiss callback of a failure.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (_running)
            {
                // Keeps the window open; the run ends on its own after cancellation and sets the
                // exit code then.
                e.Cancel = true;
                if (AskForConfirmation("Do you want to cancel?", Title))
                {
                    _cts.Cancel();
                }
                return;
            }
            var dismiss = _onDismiss;
            // Cleared before invoking so the dismiss callback runs only once, even if Close is
            // called again.
            _onDismiss = null;
            dismiss?.Invoke();
        }
    }
}

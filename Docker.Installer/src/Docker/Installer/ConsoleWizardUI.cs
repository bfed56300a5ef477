/*
 * Console front end for the install wizard: Start hands this object to the state machine as its
 * callback and blocks until the machine finishes, returning its exit code. CloseWithoutConfirm
 * cancels the token the machine was started with. Progress is shown by subscribing to the current
 * WizardProgress: a new green line is printed when SubText changes, and the last line is rewritten
 * in place when only the percentage changes. With console logs disabled nothing is printed and no
 * progress subscription is made. Every confirmation is answered yes, so the wizard runs without
 * prompts.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace Docker.Installer
{
    public class ConsoleWizardUI : IWizardVisualStateCallback
    {
        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        readonly bool _disableConsoleLogs;
        /// <summary>
        /// Cursor row just after the last progress line; if the cursor is still there, nothing else
        /// has been printed since.
        /// </summary>
        private int _consoleLineAtLastProgress = 0;
        /// <summary>
        /// Last SubText printed; prevents printing the same text twice and labels percentage
        /// updates.
        /// </summary>
        string _currentProgressString = null;

        WizardProgress _progress;

        IWizardStateMachine _stateMachine;

        public ConsoleWizardUI(bool disableConsoleLogs)
        {
            _disableConsoleLogs = disableConsoleLogs;
        }

        public void SetStateMachine(IWizardStateMachine stateMachine)
        {
            _stateMachine = stateMachine;
        }

        public void SetProgressState(WizardProgress progress)
        {
            // Unsubscribing from the old progress first keeps a replaced object from still driving
            // console output.
            DettachProgress(_progress);
            AttachProgress(progress);
        }

        public void CloseWithoutConfirm()
        {
            _cts.Cancel();
        }

        public bool AskForConfirmation(string message, string title)
        {
            return true;
        }

        public int Start()
        {
            _stateMachine.Initialize(this);
            // Result blocks the calling thread until ProcessAsync completes; a failure surfaces
            // wrapped in an AggregateException.
            return _stateMachine.ProcessAsync(_cts.Token).Result;
        }

        public void SetSuccessMessage(string version, string message, Action onForceUpdate = null)
        {
            if (_disableConsoleLogs)
            {
                return;
            }
            WriteColoredLine(ConsoleColor.DarkGreen, message);
        }

        public void SetFailureMessage(string version, string message, string details, Action onDismiss = null)
        {
            if (!_disableConsoleLogs)
            {
                WriteColoredLine(ConsoleColor.Red, message, details);
            }
            // onDismiss runs even when console output is disabled, so the caller's follow-up does
            // not depend on logging.
            if (onDismiss != null)
            {
                onDismiss();
            }
        }

        void AttachProgress(WizardProgress progress)
        {
            _progress = progress;

            // The progress is stored before this return, but no handler is attached, which matches
            // DettachProgress skipping removal under the same condition.
            if (progress == null || _disableConsoleLogs)
            {
                return;
            }
            // Print the current progress text
            if (_currentProgressString != progress.SubText)
            {
                // Console colour and cursor calls can throw, for example when the process has no
                // console, so errors are swallowed.
                try
                {
                    _currentProgressString = progress.SubText;
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine($"{_currentProgressString} {progress.ProgressPercent:0}%");
                    Console.ResetColor();
                    _consoleLineAtLastProgress = Console.CursorTop;
                }
                catch
                {
                    // ignore
                }
            }
            _progress.PropertyChanged += OnProgressPropertyChanged;
        }

        void OnProgressPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == "SubText")
                {
                    if (_currentProgressString != _progress.SubText)
                    {
                        _currentProgressString = _progress.SubText;
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine($"{_currentProgressString} {_progress.ProgressPercent:0}%");
                        Console.ResetColor();
                        _consoleLineAtLastProgress = Console.CursorTop;
                    }
                }
                else if (e.PropertyName == "ProgressPercent")
                {
                    // overwrite the previous progress line if nothing else was written since
                    if (Console.CursorTop == _consoleLineAtLastProgress) // same line
                    {
                        Console.SetCursorPosition(0, Console.CursorTop - 1);
                    }
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine($"{_currentProgressString} {_progress.ProgressPercent:0}%");
                    Console.ResetColor();
                    _consoleLineAtLastProgress = Console.CursorTop;
                }
            }
            catch
            {
                // do not break progress due to console issues
            }
        }

        void DettachProgress(WizardProgress progress)
        {
            if (progress != null && !_disableConsoleLogs)
            {
                progress.PropertyChanged -= OnProgressPropertyChanged;
            }
        }

        static void WriteColoredLine(ConsoleColor color, params string[] lines)
        {
            try
            {
                // The colour is reset after the lines so later output returns to the default
                // colour.
                Console.ForegroundColor = color;
                foreach (var l in lines)
                {
                    Console.WriteLine(l);
                }

                Console.ResetColor();
            }
            catch
            {
                // ignore
            }
        }
    }
}

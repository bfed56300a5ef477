using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using Docker.Core;

namespace Docker.WPF
{
    /// <summary>
    /// The modal box behind the message boxes of this library: a headline (Message), a plain or rich
    /// description, an icon and OK/Cancel buttons that the Show methods label or hide. OK answers true;
    /// Cancel or closing the box answers false. Unattended runs (the static CommandLineOptions) show
    /// no box: the texts go to the log and the answer is false.
    /// </summary>
    public partial class DialogBox
    {
        private static readonly Logger Logger = new Logger(typeof(DialogBox));

        /// <summary>
        /// Set by the GUI's module before any box is created.
        /// </summary>
        public static CommandLineOptions CommandLineOptions { get; set; }

        public DialogBox()
        {
            InitializeComponent();
        }

        public string Description
        {
            set => DescriptionText.Text = value;
        }

        /// <summary>
        /// Paragraphs shown instead of the plain description.
        /// </summary>
        public IEnumerable<Block> RichDescription
        {
            set
            {
                RichDescriptionText.Document.Blocks.Clear();
                RichDescriptionText.Document.Blocks.AddRange(value);
                RichDescriptionText.Visibility = Visibility.Visible;
                DescriptionText.Visibility = Visibility.Collapsed;
            }
        }

        public static void Show(string title, string description, string message)
        {
            new DialogBox
            {
                Title = title,
                Message = { Text = message },
                Description = description
            }.ShowOk();
        }

        public void ShowOk()
        {
            CancelButton.Visibility = Visibility.Collapsed;
            ShowModal();
        }

        /// <summary>
        /// A single button with the given label.
        /// </summary>
        public void Show(string buttonLabel)
        {
            OkButton.Content = buttonLabel;
            ShowOk();
        }

        public bool ShowYesNo()
        {
            return ShowModal();
        }

        public bool ShowCustom(string okLabel, string cancelLabel)
        {
            OkButton.Content = okLabel;
            CancelButton.Content = cancelLabel;
            return ShowModal();
        }

        /// <summary>
        /// Returns when the user closes the box.
        /// </summary>
        public void ShowNoButton()
        {
            Buttons.Visibility = Visibility.Collapsed;
            ShowModal();
        }

        /// <summary>
        /// True without asking when the setting says the box is not to be shown. Otherwise asks, with a
        /// "don't show again" choice that, on a confirmation, is saved through disable.
        /// </summary>
        public bool ShowYesNoIfNotAutoConfirmed(ISettingsLoader settingsLoader, Func<Settings, bool> shouldDisplay, Action<Settings> disable)
        {
            if (!shouldDisplay(settingsLoader.Get()))
            {
                return true;
            }

            DontShowAgain.Visibility = Visibility.Visible;
            var confirmed = ShowModal();
            if (confirmed && DontShowAgain.IsChecked == true)
            {
                settingsLoader.SaveChanges(disable);
            }
            return confirmed;
        }

        private bool ShowModal()
        {
            if (CommandLineOptions?.Unattended == true)
            {
                Logger.Info($"Not shown in an unattended run: {Title}: {Message.Text} {DescriptionText.Text}");
                return false;
            }

            if (Image.Source == null)
            {
                Image.Visibility = Visibility.Collapsed;
            }
            return ShowDialog() == true;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}

/*
 * Code-behind for a window whose DataContext is a fresh UpdateToWSL2PromptResult, exposed as
 * Result; the buttons fill it in and close the window.
 */
using System.Diagnostics;
using System.Windows;

namespace Docker.WPF
{
    public partial class EnableWslDialog : Window
    {
        public UpdateToWSL2PromptResult Result => DataContext as UpdateToWSL2PromptResult;

        public EnableWslDialog()
        {
            InitializeComponent();
            DataContext = new UpdateToWSL2PromptResult();
        }

        private void OnOpenDocs(object sender, RoutedEventArgs e)
        {
            Process.Start("https://docs.vendor.example/desktop/windows/wsl/");
        }

        /// <summary>
        /// Both handlers set SkipPrompt and DialogResult to true, so only EnableWSL2 tells OK from
        /// Cancel. Setting DialogResult throws unless the window was opened with ShowDialog.
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Result.EnableWSL2 = false;
            Result.SkipPrompt = true;
            DialogResult = true;
            Close();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            Result.EnableWSL2 = true;
            Result.SkipPrompt = true;
            DialogResult = true;
            Close();
        }
    }
}

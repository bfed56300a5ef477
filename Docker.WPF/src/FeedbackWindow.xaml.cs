using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Docker.ApiServices.Crash;

namespace Docker.WPF
{
    /// <summary>
    /// Gathers a diagnostics bundle when opened, shows its ID and uploads it on request. Closing only
    /// hides the window, stopping a gather or upload in progress, so the one instance is reopened.
    /// </summary>
    public partial class FeedbackWindow
    {
        private readonly IDiagnostics _diagnostics;
        private bool _gathering;
        private CancellationTokenSource _upload;

        public FeedbackWindow(IDiagnostics diagnostics)
        {
            _diagnostics = diagnostics;
            InitializeComponent();
        }

        public void Open()
        {
            // Read before Show, since IsVisible is true afterwards. An already open window is only
            // brought to the front, without gathering again.
            var wasVisible = IsVisible;
            Show();
            Activate();
            if (!wasVisible)
            {
                GatherAsync();
            }
        }

        /// <summary>
        /// async void, so nothing awaits it; every exception from Gather must be caught here.
        /// </summary>
        private async void GatherAsync()
        {
            _gathering = true;
            // Upload stays disabled until an ID exists; after a failed gather it stays disabled
            // until the window is reopened.
            UploadButton.IsEnabled = false;
            DiagnosticId.Visibility = Visibility.Collapsed;
            Status.Text = "Gathering diagnostics...";
            try
            {
                DiagnosticId.Text = await Task.Run(() => _diagnostics.Gather());
                DiagnosticId.Visibility = Visibility.Visible;
                Status.Text = "Diagnostics gathered. Upload them and quote this diagnostic ID in your feedback:";
                UploadButton.IsEnabled = true;
            }
            catch (Exception e)
            {
                Status.Text = "Gathering diagnostics failed: " + e.Message;
            }
            finally
            {
                _gathering = false;
            }
        }

        private async void OnUpload(object sender, RoutedEventArgs e)
        {
            UploadButton.IsEnabled = false;
            Status.Text = "Uploading diagnostics...";
            // A new source for each upload; closing cancels only the most recent one.
            _upload = new CancellationTokenSource();
            try
            {
                await Task.Run(() => _diagnostics.Upload(_upload));
                // The button stays disabled after a successful upload; only a failure enables it
                // again.
                Status.Text = "Diagnostics uploaded. Quote this diagnostic ID in your feedback:";
            }
            catch (Exception ex)
            {
                Status.Text = "Uploading diagnostics failed: " + ex.Message;
                UploadButton.IsEnabled = true;
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            // _gathering is cleared in the finally, so StopGather is called only while a gather is
            // running.
            if (_gathering)
            {
                _diagnostics.StopGather();
            }
            // Null before the first upload, hence the null-conditional.
            _upload?.Cancel();
            Hide();
        }
    }
}

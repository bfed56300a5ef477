using System.Windows;
using Docker.ApiServices.Services;
using Docker.WPF;

namespace Docker
{
    /// <summary>
    /// a class to open the feedback window on the UI thread
    /// </summary>
    internal class FeedbackWindowOpener : IFeedbackWindowOpener
    {
        private readonly FeedbackWindow _feedbackWindow;

        public FeedbackWindowOpener(FeedbackWindow feedbackWindow)
        {
            _feedbackWindow = feedbackWindow;
        }

        public void Open()
        {
            // Does nothing when there is no WPF application. Otherwise it blocks until the window
            // call returns on the UI thread.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                _feedbackWindow.Open();
            });
        }
    }
}

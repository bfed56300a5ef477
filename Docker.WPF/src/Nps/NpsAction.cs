/*
 * Opens the NPS survey window and, without blocking the caller, forwards the eventual answer to
 * the Go backend. A submitted score goes to NpsSubmit, and any dismissal goes to NpsDismiss.
 * Errors from either backend call are caught and logged.
 */
using System;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.GoBackend;

namespace Docker.WPF.Nps {
    public class NpsAction : INpsAction {
        private readonly IGoBackendClient _goBackendClient;
        private readonly Logger _logger = new Logger(typeof(NpsAction));
        public NpsAction(IGoBackendClient goBackendClient) {
            _goBackendClient = goBackendClient;
        }        

        public void Show() {
            var npsWindow = new NPSWindow();
            var scorePromise = npsWindow.ShowSurvey();

            // Waiting on the thread pool lets Show return at once, leaving the UI thread free to
            // run the window.
            Task.Run(async () => {
                var score = await scorePromise;
                if (!score.Dismiss) {
                    PostResponse(score.Score.Value, score.Message);
                } else {
                    PostDismiss();
                }
            });
        }

        /// <summary>
        /// Failures are logged and swallowed, so a backend error never escapes the background task.
        /// </summary>
        private void PostResponse(int score, string message) {
            try {
                _goBackendClient.NpsSubmit(score, message);
            } catch (Exception e) {
                _logger.Info("Error while posting NPS reponse: " + e.Message);
            }
        }

        private void PostDismiss() {
            try {
                _goBackendClient.NpsDismiss();
            } catch (Exception e) {
                _logger.Error("Error while posting NPS dismiss: " + e.Message);
            }
        }
    }
}

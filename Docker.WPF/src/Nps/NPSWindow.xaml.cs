/*
 * Provides a bindable NPS score model and a survey window that reports its outcome through a task
 * instead of blocking. The window's DataContext is expected to be an NpsScore: submit hands that
 * same object back, while dismiss or closing yields a fresh object with Dismiss set. Because every
 * path uses TrySetResult, only the first outcome counts, so the closing handler that runs after
 * submit's Close cannot overwrite the submitted score.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using Docker.Core;
using System.Windows.Forms.Integration;

namespace Docker.WPF.Nps {
    public class NpsScore : BindableBase {
        private int? _score;
        private string _message;

        public int? Score {
            get => _score;
            set {
                _score = value;
                OnPropertyChanged("Score");
                // MessageVisibility is derived from the score, so bindings must be told it changed
                // too.
                OnPropertyChanged("MessageVisibility");
            }
        }
        public string Message {
            get => _message;
            set {
                _message = value;
                OnPropertyChanged("Message");
            }
        }
        /// <summary>
        /// The message input stays hidden until a score is picked.
        /// </summary>
        public Visibility MessageVisibility => _score == null ? Visibility.Collapsed : Visibility.Visible;
        public List<int?> ValidScores => new List<int?> { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
        public bool Dismiss { get; set; }

        public static NpsScore GetDismiss() {
            return new NpsScore { Dismiss = true };
        }
    }
    
    public partial class NPSWindow {
        private readonly TaskCompletionSource<NpsScore> _result;

        public NPSWindow() {
            _result = new TaskCompletionSource<NpsScore>();
            InitializeComponent();
            // Lets keyboard input reach this modeless WPF window when it is hosted alongside
            // Windows Forms.
            ElementHost.EnableModelessKeyboardInterop(this);
        }

        public Task<NpsScore> ShowSurvey() {
            Show();
            return _result.Task;
        }

        private void OnSubmitClick(object sender, RoutedEventArgs e) {
            _result.TrySetResult((NpsScore)DataContext);
            Close();
        }

        private void OnDismissClick(object sender, RoutedEventArgs e) {
            _result.TrySetResult(NpsScore.GetDismiss());
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e) {
            _result.TrySetResult(NpsScore.GetDismiss());
        }
    }
}

namespace Docker.Installer
{
    /// <summary>
    /// What the wizard shows while a workflow runs. The overall bar is split into phases:
    /// BeginPhase sets the part of 0..100 the next steps fill, and ProgressPercent is set as a
    /// percentage of that phase but read back as the overall percentage. For example, after
    /// BeginPhase(25, 35), setting 50 reads back 30.
    /// </summary>
    public class WizardProgress : BindableBase
    {
        private string _version;
        private string _mainText;
        private string _subText;
        private bool _isIndeterminate;
        private double _progressPercent;
        private double _phaseStart;
        private double _phaseEnd = 100;

        public string Version
        {
            get => _version;
            set { _version = value; OnPropertyChanged(); }
        }

        public string MainText
        {
            get => _mainText;
            set { _mainText = value; OnPropertyChanged(); }
        }

        public string SubText
        {
            get => _subText;
            set { _subText = value; OnPropertyChanged(); }
        }

        public bool IsIndeterminate
        {
            get => _isIndeterminate;
            set { _isIndeterminate = value; OnPropertyChanged(); }
        }

        public double ProgressPercent
        {
            get => _progressPercent;
            set
            {
                var local = value < 0 ? 0 : value > 100 ? 100 : value;
                _progressPercent = _phaseStart + (_phaseEnd - _phaseStart) * local / 100;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts a determinate phase covering start..end of the overall bar, at its beginning.
        /// </summary>
        public void BeginPhase(double start, double end)
        {
            _phaseStart = start;
            _phaseEnd = end;
            IsIndeterminate = false;
            ProgressPercent = 0;
        }
    }
}

/*
 * Runs the injected NPS action on the WPF UI thread and reports the outcome: true when it returns,
 * false with a logged error when it throws.
 */
using System;
using Docker.Core;

namespace Docker.WPF.Nps {
    public class NPS : INPS {
        private readonly INpsAction _action;
        private readonly Logger _logger = new Logger(typeof(NPS));
        public NPS(INpsAction action) {
            _action = action;
        }

        public bool Show() {
            try {
                System.Windows.Application.Current.Dispatcher.Invoke(_action.Show);
                // True means only that the survey opened; its answer arrives later.
                return true;
            } catch (Exception e) {
                _logger.Error("Error in NPS process: " + e.Message);
            }
            return false;
        }

    }
}

/*
 * An INPS that shows nothing: it only logs and returns false.
 */
using Docker.Core;

namespace Docker.WPF.Nps {
    public class NopNPS : INPS {
        private readonly ILogger _logger = new Logger(typeof(NopNPS));

        public bool Show() {
            _logger.Info("No NPS activated.");
            return false;
        }
    }
}

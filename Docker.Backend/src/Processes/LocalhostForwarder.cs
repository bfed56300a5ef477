/*
 * Wraps the external localhost forwarder process. It is started and stopped only when the
 * container engine has no native port forwarding, so both calls do nothing when native forwarding
 * is present.
 */
using Docker.Core;

namespace Docker.Backend.Processes
{
    public class LocalhostForwarder : ILocalhostForwarder
    {
        private readonly ExternalProcess _process;

        private readonly IContainerEngineHelper _containerEngineHelper;

        public LocalhostForwarder(IContainerEngineHelper containerEngineHelper)
        {
            _process = new ExternalProcess(typeof(LocalhostForwarder), "com.docker.localhost-forwarder.exe", redirectErrorStreamToStandardOutput: true);
            _containerEngineHelper = containerEngineHelper;
        }

        public void Start()
        {
            // Start and Stop test the same condition at call time, so a forwarder started while
            // the check was false is not stopped if the check later turns true.
            if (_containerEngineHelper.HasNativePortForwarder())
            {
                return;
            }

            _process.Start("", null, null);
        }

        public void Stop()
        {
            if (_containerEngineHelper.HasNativePortForwarder())
            {
                return;
            }

            _process.Stop();
        }
    }
}

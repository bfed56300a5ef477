/*
 * Starts com.docker.backend.exe listening on the dockerBackendApiServer pipe, with a flag that
 * makes repeated Start calls launch it only once; Stop always stops the process and clears the
 * flag, so a later Start launches it again.
 */
namespace Docker.ManagedProcesses
{
    public class GoBackendProcess : IGoBackendProcess
    {
        private readonly ManagedProcess _process;
        private bool _started;

        public GoBackendProcess()
        {
            _process = new ManagedProcess(typeof(GoBackendProcess), "com.docker.backend.exe");
            _started = false;
        }

        public void Start()
        {
            if (_started)
            {
                return;
            }

            _process.Start("-addr unix:\\\\.\\pipe\\dockerBackendApiServer");
            _started = true;
        }

        public void Stop()
        {
            _process.Stop();
            _started = false;
        }
    }
}

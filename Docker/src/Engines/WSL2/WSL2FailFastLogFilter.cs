using System;
using System.Threading.Tasks;

namespace Docker.Engines.WSL2
{
    /// <summary>
    /// Lets a log reader fail a startup wait early instead of running until a timeout.
    /// </summary>
    public static class WSL2FailFastLogFilter
    {
        /// <summary>
        /// Creates a filter and a task that will complete or fail immediately if it finds
        /// certain strings in the logs that definitely indicate an incomplete startup process
        /// </summary>
        /// <returns>A filter with a task that will complete or fail immediately if it finds bad strings in the logs.</returns>
        public static (Action<string> fastFail, Task task) CreateFilterAndTask()
        {
            var tcs = new TaskCompletionSource<object>();
            // Called once per log line. Only the first match faults the task, because
            // TrySetException ignores later calls. The task never completes successfully, so await
            // it alongside another task.
            Action<string> fastFail = (line) =>
            {
                // any of these messages indicate a failed startup
                if (line.Contains("Error creating 000-metadata")
                    || line.Contains("Error creating 002-bridge")
                    || line.Contains("OCI runtime create failed"))
                {
                    tcs.TrySetException(new WSL2ErrorFoundInLogsException($"Error found in logs indicating startup will most likely fail: {line}"));
                }
            };

            return (fastFail, tcs.Task);
        }
    }
}

using System;
using System.Threading.Tasks;

namespace Docker.Core
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets the task run on without awaiting it; a failure is observed so that it is not rethrown
        /// as an unobserved task exception.
        /// </summary>
        public static void Forget(this Task task)
        {
            task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Awaits the task and logs its failure instead of rethrowing it.
        /// </summary>
        public static async Task LogAndSwallowException(this Task task, ILogger logger)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
            }
        }

        public static bool IsPending(this Task task) => !task.IsCompleted;
    }
}

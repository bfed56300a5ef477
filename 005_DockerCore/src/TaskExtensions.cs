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
    }
}

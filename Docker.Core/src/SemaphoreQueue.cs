/*
 * Wraps SemaphoreSlim so that waiters are released in arrival order. Each wait queues its own
 * completion source, and Release frees one semaphore slot.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.Core
{
    public class SemaphoreQueue
    {
        private SemaphoreSlim semaphore;
        private ConcurrentQueue<TaskCompletionSource<bool>> queue = new ConcurrentQueue<TaskCompletionSource<bool>>();
        
        public SemaphoreQueue(int initialCount)
        {
            semaphore = new SemaphoreSlim(initialCount);
        }
        
        public SemaphoreQueue(int initialCount, int maxCount)
        {
            semaphore = new SemaphoreSlim(initialCount, maxCount);
        }

        public void Wait()
        {
            // Blocks the calling thread until its turn comes.
            WaitAsync().Wait();
        }
        
        public Task WaitAsync()
        {
            var tcs = new TaskCompletionSource<bool>();
            queue.Enqueue(tcs);

            // Whichever semaphore wait succeeds completes the oldest queued source, not
            // necessarily this call's own, which keeps callers first in, first out.
            semaphore.WaitAsync().ContinueWith(t =>
            {
                if (queue.TryDequeue(out TaskCompletionSource<bool> nextTcs))
                {
                    nextTcs.SetResult(true);
                }
            });
            
            return tcs.Task;
        }

        public void Release()
        {
            semaphore.Release();
        }
    }
}

/*
 * Task helpers the engine transitions use to classify errors raised during cancellation and to
 * wait on a cancelled run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.ApiServices.StateMachines
{
    internal static class TaskExtensions
    {
        public static async Task WrapAsyncInCancellationException(this Task t, CancellationToken cancellationToken)
        {
            try
            {
                await t.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // already the case
                throw;
            }
            catch (Exception ex)
            {
                // An error raised after cancellation was requested is treated as cancellation,
                // keeping the original as the inner exception; a stop aborted midway by the token
                // thus becomes an OperationCanceledException.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Operation cancelled", ex, cancellationToken);
                }
                throw;
            }
        }

        public static async Task SwallowCancellationExceptions(this Task t)
        {
            try
            {
                await t.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                
            }
        }
    }
}

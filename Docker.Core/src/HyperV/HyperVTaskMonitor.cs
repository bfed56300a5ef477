/*
 * Turns CIM job modification events into one awaitable per job. The constructor subscribes to
 * modification events for CIM_ConcreteJob instances. Each event is mapped to a job object and fed
 * to the awaitable registered under its InstanceID, which is created on first sight. AwaitableFor
 * hands callers that same awaitable whether they ask before or after events arrive. Dispose
 * unsubscribes, cancels the query token and cancels every tracked awaitable still pending.
 */
namespace Docker.Core.HyperV
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.Management.Infrastructure.Options;

    using SimCim.Core;
    using SimCim.Root.Virtualization.V2;

    public class HyperVTaskMonitor : IDisposable
    {
        private readonly CimOperationOptions _options;
        private readonly IInfrastructureObjectScope _scope;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly IDisposable _subscribtion;
        /// <summary>
        /// Keyed by job InstanceID; every access locks the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, AwaitableHyperVJob> _jobs = new Dictionary<string, AwaitableHyperVJob>();
        private readonly TaskCompletionSource<int> _observerCompletion = new TaskCompletionSource<int>();

        public HyperVTaskMonitor(IInfrastructureObjectScope scope)
        {
            _scope = scope;
            _options = new CimOperationOptions
            {
                CancellationToken = _cts.Token
            };
            _subscribtion = _scope.SubscribeToEvents<InstanceModificationEvent>(1, "TargetInstance ISA 'CIM_ConcreteJob'", _options).Subscribe(this.OnNext, this.OnError, this.OnCompleted);
        }

        public void Dispose()
        {
            _subscribtion.Dispose();
            _cts.Cancel();
            lock (_jobs)
            {
                foreach (var x in _jobs)
                {
                    x.Value.Cancel();
                }
            }
        }

        private void OnCompleted()
        {
            _observerCompletion.SetResult(0);
        }

        private void OnError(Exception err)
        {
            _observerCompletion.TrySetException(err);
        }

        private void OnNext(BookmarkedEvent<InstanceModificationEvent> ev)
        {
            var job = (CIMConcreteJob)_scope.Mapper.Create(this._scope, ev.Event.TargetInstance);
            this.AwaitableFor(job).Update(job);
        }

        public AwaitableHyperVJob AwaitableFor(CIMConcreteJob job)
        {
            lock (_jobs)
            {
                if (_jobs.TryGetValue(job.InstanceID, out var res))
                {
                    return res;
                }

                res = new AwaitableHyperVJob(job);
                _jobs.Add(job.InstanceID, res);
                return res;
            }
        }
    }

    public class AwaitableHyperVJob
    {
        /// <summary>
        /// JobState values of 7 or higher all count as finished, so the task completes for
        /// terminated or failed jobs as well as successful ones, carrying the final state.
        /// </summary>
        private const ushort JobCompleted = 7;
        private CIMConcreteJob _job;
        private readonly TaskCompletionSource<CIMConcreteJob> _jobCompletedPromise = new TaskCompletionSource<CIMConcreteJob>();

        public AwaitableHyperVJob(CIMConcreteJob job)
        {
            this.Update(job);
        }

        /// <summary>
        /// Latest snapshot passed to Update, which can be newer than the job the task completed
        /// with.
        /// </summary>
        public CIMConcreteJob CurrentVersion
        {
            get
            {
                lock (_jobCompletedPromise)
                {
                    return _job;
                }
            }
        }

        public Task<CIMConcreteJob> WaitForCompletionOrFailureAsync()
        {
            return _jobCompletedPromise.Task;
        }

        public void Update(CIMConcreteJob job)
        {
            lock (_jobCompletedPromise)
            {
                _job = job;
                // TrySetResult keeps the first finishing snapshot as the task result, while later
                // updates still replace _job.
                if (job.JobState >= JobCompleted)
                {
                    _jobCompletedPromise.TrySetResult(job);
                }
            }
        }

        public void Cancel()
        {
            lock (_jobCompletedPromise)
            {
                // Has no effect once the task has completed, so Dispose leaves finished jobs'
                // results intact.
                _jobCompletedPromise.TrySetCanceled();
            }
        }
    }
}

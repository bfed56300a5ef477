/*
 * Engines whose start, stop, precondition, destroy and proxy calls all complete at once without
 * doing any work. The three subclasses add only marker interfaces, so one can be injected wherever
 * a Hyper-V, WSL 2 or Windows containers engine is expected. Type reports Linux for every
 * subclass, the Windows containers one included.
 */
using System;
using Docker.ApiServices.StateMachines;
using System.Threading.Tasks;
using System.Threading;
using Docker.Core;

namespace Docker.Engines
{
    public class NoopEngine : IContainerEngine
    {
        public Task DoStartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task DoStopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task DoCheckPreconditionsAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task DoDestroyAsync(bool keepData)
        {
            return Task.CompletedTask;
        }

        public EngineType Type => EngineType.Linux;

        public ValueTask StartProxyAsync()
        {
            return new ValueTask(Task.CompletedTask);
        }
    }

    public class NoopLinuxWSL2Engine : NoopEngine, ILinuxWSL2Engine
    {
    }

    public class NoopLinuxHyperVEngine : NoopEngine, ILinuxHyperVEngine
    {
    }

    public class NoopWindowsContainersEngine : NoopEngine, IWindowsContainersEngine
    {
    }
}

/*
 * Contract for shutdown that accepts a task-returning callback to run first.
 */
using System;
using System.Threading.Tasks;

namespace Docker.HttpApi.Controllers
{
    public interface IShutdown
    {
        void ShutdownThenExit(Func<Task> beforeExit);
    }
}

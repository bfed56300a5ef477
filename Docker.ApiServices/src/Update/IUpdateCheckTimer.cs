/*
 * Starts the update check timer with an asynchronous shutdown callback.
 */
using System;
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.ApiServices.Update
{
    [ImplementedBy(typeof(UpdateCheckTimer))]
    public interface IUpdateCheckTimer
    {
        void Start(Func<Task> shutdownAsync);
    }
}

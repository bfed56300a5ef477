/*
 * Contract, implemented by BugSnag, for reporting an exception.
 */
using System;
using Docker.Core.Di;

namespace Docker.ApiServices.Crash
{
    [ImplementedBy(typeof(BugSnag))]
    public interface IBugSnag
    {
        void Notify(Exception exception);
    }
}

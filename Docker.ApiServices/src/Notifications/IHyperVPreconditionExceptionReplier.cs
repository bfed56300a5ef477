/*
 * Contract for registering a quit action and later quitting with a description text.
 */
using System;

namespace Docker.ApiServices.Notifications
{
    public interface IHyperVPreconditionExceptionReplier
    {
        void SetQuitAction(Action action);

        void QuitWithMessage(string description);
    }
}

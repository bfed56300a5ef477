/*
 * Reacts to backend errors with a warning or a quitting message. SetQuitAction supplies the action
 * used when quitting.
 */
using System;

namespace Docker.ApiServices.Notifications
{
    public interface IBackendExceptionReplier
    {
        void SetQuitAction(Action action);

        void Warn(string message);

        void QuitWithMessage(string message);
    }
}

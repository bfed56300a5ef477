/*
 * Replier that ignores the description and only runs the action registered through SetQuitAction.
 */
using System;

namespace Docker.ApiServices.Notifications
{
    public class UnattendedHyperVExceptionReplier : IHyperVPreconditionExceptionReplier
    {
        private Action _quitAction;

        public void SetQuitAction(Action action)
        {
            _quitAction = action;
        }

        public void QuitWithMessage(string description)
        {
            // SetQuitAction must be called first; with no action set, Invoke on null throws
            // NullReferenceException.
            _quitAction.Invoke();
        }
    }
}

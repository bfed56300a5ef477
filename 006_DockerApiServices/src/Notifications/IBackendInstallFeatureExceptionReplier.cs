using System;
using Docker.ApiServices.Services;

namespace Docker.ApiServices.Notifications
{
    public interface IBackendInstallFeatureExceptionReplier
    {
        void SetQuitAction(Action action);

        /// <summary>
        /// Prompts the user about a feature install failure.
        /// </summary>
        void AskToUser(BackendInstallFeatureException exception);
    }
}

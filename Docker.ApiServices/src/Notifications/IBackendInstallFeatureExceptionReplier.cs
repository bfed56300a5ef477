/*
 * Asks the user how to handle a BackendInstallFeatureException, with SetQuitAction supplying the
 * quit behaviour.
 */
using System;
using Docker.ApiServices.Services;
using Docker.Core.Backend;

namespace Docker.ApiServices.Notifications
{
    public interface IBackendInstallFeatureExceptionReplier
    {
        void SetQuitAction(Action action);

        void AskToUser(BackendInstallFeatureException exception);
    }
}

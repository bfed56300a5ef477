/*
 * Contracts for sending a login state notification and for a handler that gets and sets the
 * current login state.
 */
using Docker.Core;
using Docker.Core.Di;

namespace Docker.ApiServices.LoginStatus
{
    [ImplementedBy(typeof(LoginStateNotifier))]
    public interface ILoginStateNotifier
    {
        void SendLoginStateNotification(LoginState value);
    }

    [ImplementedBy(typeof(LoginStateHandler))]
    public interface ILoginStateHandler
    {
        LoginState State { get; set; }
    }
}

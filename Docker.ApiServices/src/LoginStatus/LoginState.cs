/*
 * Keeps the current login as a replaceable value and pushes each assignment to the UI clients
 * through a notifications queue under the "/login/state" address.
 */
using Docker.ApiServices.Notifications;

namespace Docker.ApiServices.LoginStatus
{
    public class LoginState
    {
        public string Username { get; set; }
        public bool Logged { get; set; }
    }

    /// <summary>
    /// Holds the login state, logged out until a login succeeds; each new value is sent to the UI
    /// clients.
    /// </summary>
    public class LoginStateHandler : ILoginStateHandler
    {
        private readonly ILoginStateNotifier _notifier;
        /// <summary>
        /// A fresh LoginState has no username and Logged false, which reads as logged out.
        /// </summary>
        private LoginState _state = new LoginState();

        public LoginStateHandler(ILoginStateNotifier notifier)
        {
            _notifier = notifier;
        }

        public LoginState State
        {
            get => _state;
            set
            {
                // Null is stored as a fresh logged-out state, so State is never null; the
                // notification goes out on every assignment, even for an unchanged value.
                _state = value ?? new LoginState();
                _notifier.SendLoginStateNotification(_state);
            }
        }
    }

    public class LoginStateNotifier : ILoginStateNotifier
    {
        public const string Address = "/login/state";

        private readonly INotificationsQueue _queue;

        public LoginStateNotifier(INotificationsQueue queue)
        {
            _queue = queue;
        }

        public void SendLoginStateNotification(LoginState value)
        {
            _queue.TriggerNotification(new DesktopNotification(Address, value));
        }
    }
}

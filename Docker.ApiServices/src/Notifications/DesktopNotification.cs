using Docker.Core;

namespace Docker.ApiServices.Notifications
{
    /// <summary>
    /// A notification for the UI clients: the payload is posted as JSON to the address (a path on
    /// each client's pipe).
    /// </summary>
    public class DesktopNotification
    {
        public DesktopNotification(string address, object payload)
        {
            Address = address;
            Payload = payload;
        }

        public string Address { get; }
        public object Payload { get; }
    }

    /// <summary>
    /// A tray notification requested over the API.
    /// </summary>
    public class NativeNotificationModel
    {
        public string Title { get; set; }
        public string Body { get; set; }
        public NotificationLevel Level { get; set; }
    }

    /// <summary>
    /// Unattended runs show no dialog: warnings are logged, and a quit logs its message first.
    /// </summary>
    public class UnattendedBackendExceptionReplier : IBackendExceptionReplier
    {
        private readonly ILogger _logger = new Logger(typeof(UnattendedBackendExceptionReplier));
        private System.Action _quitAction;

        public void SetQuitAction(System.Action action)
        {
            _quitAction = action;
        }

        public void Warn(string message)
        {
            _logger.Warning(message);
        }

        public void QuitWithMessage(string message)
        {
            _logger.Error(message);
            _quitAction?.Invoke();
        }
    }
}

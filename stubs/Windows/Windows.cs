// Stand-in for the Windows Runtime toast types that the desktop toasts use (Windows.UI.Notifications,
// Windows.Data.Xml.Dom, Windows.Foundation): this machine has no Windows notification platform.
// Written from the callers, called members only. The document is parsed for real; a notifier writes
// the toast's texts to the trace and raises Failed, as a toast that no platform can show does, so
// that callers waiting for an answer complete.
using System;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Data.Xml.Dom
{
    public class XmlDocument
    {
        internal System.Xml.XmlDocument Document { get; } = new System.Xml.XmlDocument();

        public void LoadXml(string xml) => Document.LoadXml(xml);
    }
}

namespace Windows.UI.Notifications
{
    public class ToastNotification
    {
        public ToastNotification(Data.Xml.Dom.XmlDocument content)
        {
            Content = content;
        }

        public Data.Xml.Dom.XmlDocument Content { get; }

        public event TypedEventHandler<ToastNotification, object> Activated;
        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;
        public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;

        internal void OnFailed(Exception error) => Failed?.Invoke(this, new ToastFailedEventArgs(error));
    }

    public class ToastActivatedEventArgs
    {
        public string Arguments { get; }
    }

    public class ToastDismissedEventArgs
    {
    }

    public class ToastFailedEventArgs
    {
        internal ToastFailedEventArgs(Exception errorCode)
        {
            ErrorCode = errorCode;
        }

        public Exception ErrorCode { get; }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier(string applicationId) => new ToastNotifier(applicationId);
    }

    public class ToastNotifier
    {
        private readonly string _applicationId;

        internal ToastNotifier(string applicationId)
        {
            _applicationId = applicationId;
        }

        public void Show(ToastNotification notification)
        {
            var texts = notification.Content.Document.SelectNodes("//text").Cast<XmlNode>().Select(n => n.InnerText);
            Trace.WriteLine($"Toast for {_applicationId}: {string.Join(" | ", texts)}");
            notification.OnFailed(new PlatformNotSupportedException("No notification platform to show the toast"));
        }
    }
}

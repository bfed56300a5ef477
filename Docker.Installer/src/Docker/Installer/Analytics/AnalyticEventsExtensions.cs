using System.Globalization;

namespace Docker.Installer.Analytics
{
    public static class AnalyticEventsExtensions
    {
        /// <summary>
        /// Returns the value of the enum, lower-cased first letter
        /// e.g. AnalyticEvents.InstalledUpdate -> "installedUpdate"
        /// </summary>
        public static string GetEventType(this AnalyticEvents analyticEvent)
        {
            var s = analyticEvent.ToString();
            return s.ToLower(CultureInfo.InvariantCulture).Substring(0, 1) + s.Substring(1);
        }
    }
}

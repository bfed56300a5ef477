/*
 * Extension methods that sort analytic events into a core group (heartbeat alone) and a bypass
 * group (expired or invalid license detection and crash), and that turn an event's enum name into
 * a camel-case type string.
 */
using System.Globalization;

namespace Docker.ApiServices.Analytics
{
  public static class AnalyticEventsExtensions
  {
    public static bool IsCore(this AnalyticEvents analyticEvent)
    {
      return analyticEvent == AnalyticEvents.Heartbeat;
    }

    public static bool IsBypass(this AnalyticEvents analyticEvent)
    {
      return analyticEvent == AnalyticEvents.EventExpiredLicenseDetected
             ||
             analyticEvent == AnalyticEvents.EventInvalidLicenseDetected
             ||
             analyticEvent == AnalyticEvents.EventCrash;
    }

    public static string GetEventType(this AnalyticEvents analyticEvent)
    {
      var str = analyticEvent.ToString();
      // Only the first character is lowercased, so EventCrash becomes eventCrash and Heartbeat
      // becomes heartbeat.
      return str.ToLower(CultureInfo.InvariantCulture).Substring(0, 1) + str.Substring(1);
    }
  }
}

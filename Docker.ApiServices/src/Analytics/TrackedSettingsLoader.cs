/*
 * Wraps another settings loader so that saved changes can be reported to analytics. Reads and
 * resets pass straight through to the wrapped loader. A save first snapshots the current settings,
 * then applies the changes, and, when tracking is requested, compares the two versions. The
 * overload without a flag always tracks. A failure while diffing or sending is logged and
 * swallowed, so the saved settings are still returned to the caller.
 */
using System;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.ApiServices.Analytics
{
    [ImplementedBy(typeof(TrackedSettingsLoader))]
    public interface ITrackedSettingsLoader : ISettingsLoader
    {
        Settings SaveChanges(Action<Settings> changes, bool track);
    }

    public class TrackedSettingsLoader : ITrackedSettingsLoader
    {
        private readonly IAnalytics _analytics;
        private readonly ISettingsLoader _delegate;
        private readonly ILogger _logger = new Logger(typeof(TrackedSettingsLoader));

        public TrackedSettingsLoader(ISettingsLoader settingsLoader, IAnalytics analytics)
        {
            _delegate = settingsLoader;
            _analytics = analytics;
        }

        public Settings Get()
        {
            return _delegate.Get();
        }

        public Settings SaveChanges(Action<Settings> changes)
        {
            return SaveChanges(changes, true);
        }

        public Settings SaveChanges(Action<Settings> changes, bool track)
        {
            // The snapshot has to be read before SaveChanges runs, because the diff needs the old
            // values to compare against.
            var before = _delegate.Get();
            var final = _delegate.SaveChanges(changes);
            if (track)
            {
                TrackSettingsChanges(before, final);
            }
            return final;
        }

        public void ResetSettingsFile()
        {
            _delegate.ResetSettingsFile();
        }

        private void TrackSettingsChanges(Settings before, Settings after)
        {
            try
            {
                var diff = Settings.Diff(before, after);
                // An empty diff sends nothing, so a save that changes no value triggers neither an
                // event nor Identify.
                if (diff.Count > 0)
                {
                    // The diff goes through Settings.RemoveSensitiveData before it becomes the
                    // event's properties.
                    _analytics.Track(AnalyticEvents.ActionSettingsChanged, Settings.RemoveSensitiveData(diff));
                    _analytics.Identify();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Unable to track settings change: " + ex.Message);
            }
        }
    }
}

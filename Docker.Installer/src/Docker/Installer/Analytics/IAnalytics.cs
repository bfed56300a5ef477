/*
 * Telemetry calls the installer makes around install, uninstall, update and cleanup; AnalyticsApi
 * implements them by posting one event per call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Docker.Installer.Analytics
{
    public interface IAnalytics
    {
        void TrackEventInstallStarted(string packageUrl);

        /// <summary>
        /// One of two members that return a Task, so the caller can wait for delivery; the others
        /// return void.
        /// </summary>
        Task TrackEventInstallFinished();

        void TrackActionCancelInstall();

        void TrackEventFailToInstall(Exception exception);

        void TrackEventFailToPatchInstall(Exception exception);

        void TrackEventUninstallStarted();

        void TrackEventCancelUninstall();

        void TrackEventFailToUninstall(Exception exception);

        void TrackEventCheckForUpdateInfo(string message);

        Task TrackEventUpdateReverted(bool success);

        void TrackEventProcessLock(IEnumerable<string> processNames);

        void TrackEventScheduleDeletion(string dir, string path);

        void AddInstallMetadata(string key, object value);
    }
}

using System;
using System.Collections.Generic;
using CommunityInstaller.Analytics;

namespace CommunityInstaller.Analytics
{
    /// <summary>
    ///     Analytics wrapper used to report installation progress.
    /// </summary>
    public interface IAnalytics
    {
        /// <summary>
        ///     Reports that the installation has started.
        /// </summary>
        void TrackEventInstallStarted();

        /// <summary>
        ///     Reports when the installation has been cancelled by the user.
        /// </summary>
        void TrackActionCancelInstall();

        /// <summary>
        ///     Reports when the installation has failed.
        /// </summary>
        /// <param name="exception">The installation error.</param>
        void TrackEventFailToInstall(Exception exception);

        /// <summary>
        ///     Reports when the installation has failed.
        /// </summary>
        /// <param name="exception">The patch installation error.</param>
        void TrackEventFailToPatchInstall(Exception exception);

        /// <summary>
        ///     Reports that the uninstall has started.
        /// </summary>
        void TrackEventUninstallStarted();

        /// <summary>
        ///     Reports when the uninstall has been cancelled by the user.
        /// </summary>
        void TrackEventCancelUninstall();

        /// <summary>
        ///     Reports when the uninstall has failed.
        /// </summary>
        /// <param name="exception"></param>
        void TrackEventFailToUninstall(Exception exception);

        /// <summary>
        ///     Reports for check for update message.
        /// </summary>
        void TrackEventCheckForUpdateInfo(string message);
        
        /// <summary>
        ///     Reports for update action
        /// </summary>
        void TrackActionAcceptUpdate();
        
        /// <summary>
        ///     Reports for update action
        /// </summary>
        void TrackActionCancelUpdate();
        
        /// <summary>
        ///     Report that an update was skipped during installation
        /// </summary>
        void TrackEventSkipUpdate();

        /// <summary>
        ///     Reports when an error occur in the check for update action.
        /// </summary>
        /// <param name="exception"></param>
        void TrackEventFailToCheckForUpdate(Exception exception);

        /// <summary>
        ///     Reports that the process lock was found.
        /// </summary>
        void TrackEventProcessLock(IEnumerable<string> processNames);

        /// <summary>
        ///     Used the enable unit testing.
        /// </summary>
        bool RedirectOn8084 { get; set; }
    }
}

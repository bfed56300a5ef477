using CommunityInstaller.Analytics;
using CommunityInstaller.Stubs;

namespace CommunityInstaller.Cmd
{
    /// <summary>
    /// Only UpdateStarted is zero. Every other outcome, including an app that is already up to
    /// date, is negative, so callers test for a started update with == 0.
    /// </summary>
    enum UpdateHandlerStatus : int
    {
        /// <summary>
        ///     Update was requested as part of startup
        /// </summary>
        UpdateStarted = 0,

        /// <summary>
        ///     No update is needed, app is up-to-date.
        /// </summary>
        UpToDate = -1,

        /// <summary>
        ///     The user dismiss available update
        /// </summary>
        DismissedUpdate = -2,

        /// <summary>
        ///     The OS is not supported for update
        /// </summary>
        OsNotSupported = -3,

        /// <summary>
        ///     Update check should not be performed on this app version
        /// </summary>
        IgnoringBuild = -4,

        /// <summary>
        ///     A error occur
        /// </summary>
        Error = -5
    }
}

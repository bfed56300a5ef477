/*
 * Checks for updates in one of three modes, numbered 0 to 2, taking an async callback for when an
 * update starts.
 */
using System;
using System.Threading.Tasks;

namespace Docker.ApiServices.Update
{
    public enum CheckForUpdateMode
    {
        Interactive = 0,
        BackgroundDownloadOnly = 1,
        BackgroundInstallIfComplete = 2
    }

    public interface IUpdateChecker
    {
        Task CheckForUpdates(Func<Task> startingUpdate, CheckForUpdateMode mode);
    }
}

/*
 * Contract for checking for and installing updates, interactively or in the background, with
 * UpdateStatus carrying the outcome.
 */
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.ApiServices.Update
{
    public enum UpdateStatus
    {
        /// <summary>
        /// Only UpdateStarted is zero. Every other outcome has its own negative value, from -1 down
        /// to -7.
        /// </summary>
        UpdateStarted = 0,
        UpToDate = -1,
        DismissedUpdate = -2,
        OsNotSupported = -3,
        IgnoringBuild = -4,
        Error = -5,
        DownloadingInBackground = -6,
        BackgroundDownloadComplete  = -7,
    }

    [ImplementedBy(typeof(CliInstaller))]
    public interface ICliInstaller
    {
        Task<UpdateStatus> CheckForUpdatesInteractive();
        Task<UpdateStatus> BackgroundUpdate();
        Task UpdateTo(string appcastUrl);
        Task StartPreDownloadedUpdate();
    } 
}

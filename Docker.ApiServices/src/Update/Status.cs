/*
 * Update outcomes with fixed negative values; UpdateStateNotification sends them by member name.
 */
namespace Docker.ApiServices.Update
{
    public enum Status
    {
        UpToDate = -1,
        OsNotSupported = -3,
        Error = -5,
        DownloadingInBackground = -6,
        BackgroundDownloadComplete = -7,
        UpdateAvailable = -8,
    }
}

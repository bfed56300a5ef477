/*
 * Wire shape of an update-state message, with the status flattened to its enum member name.
 */
using Docker.ApiServices.Update;

namespace Docker.ApiServices.Update
{
    public class UpdateStateNotification
    {
        public long UpdateAvailableTime { get; set; }
        public string UpdateStatus { get; set; }
        public string TargetVersion { get; set; }
        public string TargetBuild { get; set; }
        public string Highlights { get; set; }

        public static UpdateStateNotification Map(long updateAvailableTime, Status updateStatus, string targetVersion,
            string targetBuild, string highlights)
        {
            // ToString turns Status.UpdateAvailable into "UpdateAvailable", and a value outside
            // the enum into its number as text.
            return new UpdateStateNotification
            {
                UpdateAvailableTime = updateAvailableTime,
                UpdateStatus = updateStatus.ToString(),
                TargetVersion = targetVersion,
                TargetBuild = targetBuild,
                Highlights = highlights
            };
        }
    }
}

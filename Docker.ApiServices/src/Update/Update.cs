/*
 * Immutable result of an update check: a status plus optional version, build, date and highlights.
 */
namespace Docker.ApiServices.Update
{
    public class Update
    {
        public readonly Status Status;
        public readonly string Version;
        public readonly string Build;
        public readonly string Date;
        public readonly string Highlights;

        /// <summary>
        /// Leaves version, build, date and highlights null.
        /// </summary>
        public Update(Status status)
        {
            Status = status;
        }

        public Update(Status status, string version, string build, string date, string highlights)
        {
            Status = status;
            Version = version;
            Build = build;
            Date = date;
            Highlights = highlights;
        }

        /// <summary>
        /// Shared instance carrying only Status.Error.
        /// </summary>
        public static Update Error = new Update(Status.Error);
    }
}

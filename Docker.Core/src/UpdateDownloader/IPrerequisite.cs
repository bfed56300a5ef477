using System.Threading;
using System.Threading.Tasks;

namespace Docker.Core.UpdateDownloader
{
    /// <summary>
    /// A check to run before installing an update; a false result goes to the user with
    /// ErrorMessage.
    /// </summary>
    public interface IPrerequisite
    {
        /// <summary>
        /// Validates whether a prerequisite has been already installed on the system.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>True if the prerequisite is already installed</returns>
        Task<bool> IsFullFilledAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Returns information for user on how to install this prerequisite manually.
        /// </summary>
        string ErrorMessage { get; }

        /// <summary>
        /// The installer's exit code when this prerequisite is not met.
        /// </summary>
        int ExitCode { get; }
    }
}

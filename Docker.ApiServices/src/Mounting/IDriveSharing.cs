using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.ApiServices.Mounting
{
    [ImplementedBy(typeof(DriveSharing))]
    public interface IDriveSharing
    {
        /// <summary>
        /// Shares a whole drive ("C" or "C:") with the VM.
        /// </summary>
        Task Share(string drive);
    }

    [ImplementedBy(typeof(MountHelper))]
    public interface IMountHelper
    {
        /// <summary>
        /// Forgets the account used to mount the shared drives.
        /// </summary>
        void ResetCredential();
    }

    [ImplementedBy(typeof(MountHelper))]
    public interface IMountCredentialAsker
    {
        /// <summary>
        /// Keeps the account for mounting the shared drives if it is a valid account of this
        /// machine; false otherwise.
        /// </summary>
        bool SetCredentials(Credential credential);
    }
}

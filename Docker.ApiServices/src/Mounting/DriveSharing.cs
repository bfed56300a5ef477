using System;
using System.DirectoryServices.AccountManagement;
using System.Threading.Tasks;
using Docker.Core;

namespace Docker.ApiServices.Mounting
{
    /// <summary>
    /// Marks a drive as shared in the settings; the drives are mounted in the VM with the account
    /// that MountHelper keeps.
    /// </summary>
    public class DriveSharing : IDriveSharing
    {
        private readonly ISettingsLoader _settingsLoader;

        public DriveSharing(ISettingsLoader settingsLoader)
        {
            _settingsLoader = settingsLoader;
        }

        public Task Share(string drive)
        {
            var letter = drive.TrimEnd(':', '\\').ToUpperInvariant();
            if (letter.Length != 1 || !char.IsLetter(letter[0]))
            {
                throw new ArgumentException($"Not a drive: {drive}");
            }
            _settingsLoader.SaveChanges(s => s.SharedDrives[letter] = true);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Keeps the Windows account that mounts the shared drives, checked against this machine's
    /// accounts before it is kept.
    /// </summary>
    public class MountHelper : IMountHelper, IMountCredentialAsker
    {
        public Credential Credential { get; private set; }

        public bool SetCredentials(Credential credential)
        {
            using (var context = new PrincipalContext(ContextType.Machine))
            {
                if (!context.ValidateCredentials(credential.User, credential.Password))
                {
                    return false;
                }
            }
            Credential = credential;
            return true;
        }

        public void ResetCredential()
        {
            Credential = null;
        }
    }
}

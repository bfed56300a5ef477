using System.Linq;
using System.Threading.Tasks;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.Services;
using Docker.ApiServices.UserPrompts;
using Docker.Core;

namespace Docker.ApiServices.Mounting
{
    /// <summary>
    /// Shares host folders with the VM on request: the folder joins the shared list of the settings
    /// once the user agreed (asked here unless the request says so already). The WSL 2 engine shares
    /// every Windows folder without a list, so it only warns about the slow path. A list locked by
    /// the enterprise configuration refuses any change.
    /// </summary>
    public class FileSharing : IFileSharing
    {
        public const string SynchronizationAddress = "/synchronization/state";

        private readonly ISettingsLoader _settingsLoader;
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
        private readonly IPromptShareDirectory _prompt;
        private readonly INotificationsQueue _queue;

        public FileSharing(ISettingsLoader settingsLoader, IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader, IPromptShareDirectory prompt, INotificationsQueue queue)
        {
            _settingsLoader = settingsLoader;
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
            _prompt = prompt;
            _queue = queue;
        }

        public async Task ShareAsync(string path, bool accept)
        {
            if (_settingsLoader.Get().WslEngineEnabled)
            {
                _prompt.WarnWslBadPractice(path);
                return;
            }
            CheckUnlocked();
            if (!accept && !await _prompt.PromptUserAsync(path).ConfigureAwait(false))
            {
                return;
            }
            var shared = CanonicalizePath.Ensure(path);
            _settingsLoader.SaveChanges(s =>
            {
                if (!s.FilesharingDirectories.Contains(shared))
                {
                    s.FilesharingDirectories.Add(shared);
                    s.FilesharingDirectories.Sort();
                }
            });
        }

        public void Unshare(string path)
        {
            CheckUnlocked();
            var shared = CanonicalizePath.Ensure(path);
            _settingsLoader.SaveChanges(s =>
            {
                s.FilesharingDirectories.RemoveAll(d => d == path || d == shared);
                s.SynchronizedDirectories?.RemoveAll(d => d == path || d == shared);
            });
        }

        public void SetSynchronizationState(SynchronizationState state)
        {
            _queue.TriggerNotification(new DesktopNotification(SynchronizationAddress, state.ToString().ToLowerInvariant()));
        }

        private void CheckUnlocked()
        {
            if (_enterpriseConfigurationFileLoader.Get()?.FilesharingDirectories?.IsLocked == true)
            {
                throw new SettingsLockedException(new[] { "FileSharing" });
            }
        }
    }
}

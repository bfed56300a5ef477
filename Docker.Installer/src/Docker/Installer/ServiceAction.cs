using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Logging;
using Docker.Core.UpdateDownloader;
using Docker.Installer.Analytics;

namespace Docker.Installer
{
    /// <summary>
    /// Installs the executable under the base path as a Windows service and starts it when it
    /// starts automatically or was running before the update; undo stops and deletes it.
    /// </summary>
    internal class ServiceAction : IStep
    {
        public ServiceAction(string name, string displayName, string startMode, string description, string account, string exe)
        {
            Name = name;
            DisplayName = displayName;
            StartMode = startMode;
            Description = description;
            Account = account;
            Exe = exe;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public string StartMode { get; set; }
        public string Account { get; }
        public string Exe { get; }
        public bool WasRunningBeforeUpdate { get; set; }

        public ILogger Log { get; set; }
        public IAnalytics Analytics { get; set; }
        public string Description { get; set; }
        public bool IsOptional { get; set; }
        public bool Enabled { get; set; } = true;
        public string BasePath { get; set; }
        public WindowsOSVersionPredicate OSCondition { get; set; }
        public UninstallInfo Info { get; set; }

        public Task DoAsync(CancellationToken cancelToken)
        {
            return Task.Run(() =>
            {
                var binary = Path.Combine(BasePath, Exe + ".exe");
                using (var manager = new Service.Manager())
                {
                    Log?.Info($"Installing service {Name} ({binary}, start mode {StartMode})");
                    manager.CreateOrUpdate(Name, DisplayName, binary, StartMode, Account, Description);
                    if (StartMode == "auto" || WasRunningBeforeUpdate)
                    {
                        manager.Start(Name);
                    }
                }
            }, cancelToken);
        }

        public Task UndoAsync()
        {
            return Task.Run(() =>
            {
                using (var manager = new Service.Manager())
                {
                    Log?.Info($"Removing service {Name}");
                    manager.Stop(Name);
                    manager.Delete(Name);
                }
            });
        }
    }
}

/*
 * Makes sure a local group with the given name exists on this machine and carries the given
 * description. An existing group only has its description overwritten and saved; otherwise a new
 * group is created with the name and description. The work runs on the thread pool, and undo does
 * nothing, so a created group stays after rollback.
 */
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.UpdateDownloader;
using Docker.Core.Logging;
using Docker.Installer.Analytics;
using System.DirectoryServices.AccountManagement;

namespace Docker.Installer
{
    /// <summary>
    /// create a local group on the machine if it doesn't exist
    /// </summary>
    public class CreateGroupAction : IStep
    {
        private static readonly Task _done = Task.FromResult(true);

        public string GroupName { get; set; }

        public string GroupDescription { get; set; }
        public ILogger Log { get; set; }
        public bool Enabled { get; set; } = true;
        public string Description { get; set; }
        public bool IsOptional { get; set; }
        public string BasePath { get; set; }
        public UninstallInfo Info { get; set; }
        public IAnalytics Analytics { get; set; }
        public WindowsOSVersionPredicate OSCondition { get; private set; }

        public Task DoAsync(CancellationToken cancelToken)
        {
            return Task.Run(() =>
            {
                // A Machine context targets the local account store rather than a domain.
                using (var ctx = new PrincipalContext(ContextType.Machine))
                {
                    // FindByIdentity returns null when no principal matches, which selects the
                    // create branch.
                    var group = GroupPrincipal.FindByIdentity(ctx, this.GroupName);
                    if (group != null)
                    {
                        // The found principal is disposed after saving, as is the new one below.
                        using (group)
                        {
                            // The description is overwritten even when it already matches;
                            // membership is not touched.
                            group.Description = this.GroupDescription;
                            group.Save();
                        }
                    }
                    else
                    {
                        using (var newGroup = new GroupPrincipal(ctx))
                        {
                            newGroup.Name = this.GroupName;
                            newGroup.Description = this.GroupDescription;
                            newGroup.Save();
                        }
                    }
                }
            });
        }

        public Task UndoAsync()
        {
            return _done; // there's nothing to roll back
        }
    }
}

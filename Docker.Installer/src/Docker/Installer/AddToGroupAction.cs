using System;
using System.DirectoryServices;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Logging;
using Docker.Core.UpdateDownloader;
using Docker.Installer.Analytics;

namespace Docker.Installer
{
    /// <summary>
    /// Adds the current Windows user to the local group GroupName through the WinNT ADSI provider.
    /// If the running process token does not yet show the membership, it flags that a logoff is
    /// needed.
    /// </summary>
    public class AddToGroupAction : IStep
    {
        private static readonly Task _done = Task.FromResult(true);

        public string GroupName { get; set; }
        public ILogger Log { get; set; }

        public bool Enabled { get; set; } = true;

        public bool IsOptional { get; set; }

        public string BasePath { get; set; }

        public UninstallInfo Info { get; set; }
        public IAnalytics Analytics { get; set; }
        public string Description { get; set; }
        public WindowsOSVersionPredicate OSCondition { get; private set; }

        public async Task DoAsync(CancellationToken cancelToken)
        {
            await Task.Run(() =>
            {
                // The ",group" suffix binds only to a group object of that name on this machine.
                var de = new DirectoryEntry("WinNT://" + Environment.MachineName + "/" + GroupName + ",group");
                AddUserToGroup(de, WindowsIdentity.GetCurrent().Name);
            });

            // Check token group; might not have been updated properly
            // > For example, new members of the Administrators group won't actually
            // > receive the admin privileges until their next login.
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            // The process token was built at logon, so a membership added a moment ago usually
            // shows as absent here until the next logon.
            if (!principal.IsInRole($"{Environment.MachineName}\\{GroupName}"))
            {
                InstallSideEffects.MustLogoff = true;
            }
        }

        public Task UndoAsync()
        {
            return _done;
            // There really isn't an undo here; there are more than a few
            // problems with doing this:
            //  * if our user was already in the group, we don't want to
            //    silently remove them
            //  * if our user wasn't in the group, trying to remove them may fail,
            //    as the group membership may take some time to propagate around
            //    the system (since Vista UAC sends a block of SIDs in the process
            //    token to denote which groups are active for that process, so
            //    removing them mid-execution may have no effect)
        }

        private void AddUserToGroup(DirectoryEntry group, string username)
        {
            try
            {
                // Invoke reports COM failures as TargetInvocationException, which is why the catch
                // below unwraps InnerException.
                group.Invoke("Add", new object[] { UsernameToPath(username) });
                group.CommitChanges();
            }
            catch (TargetInvocationException ex) when (ex.InnerException is COMException ce)
            {
                // Only this one code counts as success. Any other COM error is logged and
                // rethrown, so the step fails.
                if (ce.ErrorCode != unchecked((int)0x80070562)) // user is already in group
                {
                    Log.Error($"Unable to add user to group {ex}");
                    throw;
                }
            }
        }

        private static string UsernameToPath(string username)
        {
            return "WinNT://" + username.Replace('\\', '/') + ",user";
        }
    }
}

/*
 * Makes an executable start at user logon by writing it under the current user's Run registry key,
 * and removes that entry again on undo. The value name is the file name without extension and the
 * value data is the full path built from BasePath and Executable. Both DoAsync and UndoAsync
 * derive the name the same way, so undo finds exactly what DoAsync wrote. Both finish
 * synchronously and return an already completed task.
 */
using Docker.Core.Logging;
using Docker.Core.UpdateDownloader;
using Docker.Installer.Analytics;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.Installer
{
    internal class AutoStartAction : IStep
    {
        private static readonly Task _done = Task.FromResult(false);

        internal AutoStartAction(string executable, string description, bool optional, WindowsOSVersionPredicate osPredicate = null)
        {
            Executable = executable;
            Description = description;
            IsOptional = optional;
            Enabled = true;
            OSCondition = osPredicate;
        }

        public string Executable { get; }
        public ILogger Log { get; set; }
        public string Description { get; }
        public bool IsOptional { get; }
        public bool Enabled { get; set; }
        public string BasePath { get; set; }
        public UninstallInfo Info { get; set; }
        public IAnalytics Analytics { get; set; }
        public WindowsOSVersionPredicate OSCondition { get; }

        public Task DoAsync(CancellationToken cancelToken)
        {
            // Forward slashes in Executable become backslashes before combining; e.g. BasePath
            // "C:\App" and Executable "resources/foo.exe" give "C:\App\resources\foo.exe" and the
            // value name "foo".
            var path = Path.Combine(BasePath, Executable.Replace('/', '\\'));
            var filename = Path.GetFileNameWithoutExtension(path);
            using (var hkcu = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
            {
                // SetValue replaces any existing value of the same name, so running the step twice
                // leaves one entry.
                hkcu.SetValue(filename, path);
            }
            return _done;
        }

        public Task UndoAsync()
        {
            var path = Path.Combine(BasePath, Executable.Replace('/', '\\'));
            var filename = Path.GetFileNameWithoutExtension(path);
            using (var hkcu = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
            {
                var names = hkcu.GetValueNames();
                // DeleteValue(name) throws when the value does not exist, so the name is checked
                // first and undo works even if DoAsync never ran.
                if (names.Contains(filename))
                {
                    hkcu.DeleteValue(filename);
                }
            }
            return _done;

        }
    }
}

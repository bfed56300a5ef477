using System.Diagnostics;
using Docker.Core.Di;
using Microsoft.Win32;

namespace Docker.Core.Migration
{
    [ImplementedBy(typeof(SettingsRegistry))]
    public interface ISettingsRegistry
    {
        /// <summary>
        /// Starts the app at the user's logon, or stops doing so.
        /// </summary>
        void SetAutoStart(bool autoStart);
    }

    /// <summary>
    /// Keeps the per-user Run entry that the installer writes, named after the program file.
    /// </summary>
    public class SettingsRegistry : ISettingsRegistry
    {
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "Docker Desktop";

        public void SetAutoStart(bool autoStart)
        {
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (autoStart)
                {
                    run.SetValue(ValueName, Process.GetCurrentProcess().MainModule.FileName);
                }
                else
                {
                    run.DeleteValue(ValueName, false);
                }
            }
        }
    }
}

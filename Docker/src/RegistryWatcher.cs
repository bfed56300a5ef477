/*
 * Runs a callback each time a value is set under a current-user registry key. A long-running
 * background task blocks in the Windows change-notification call and invokes the callback after
 * each wake-up. If the key does not exist, the task ends at once without calling back; otherwise
 * the loop has no exit condition.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace Docker
{
    public class RegistryWatcher
    {
        [Flags]
        private enum REG_NOTIFY_CHANGE : uint
        {
            NAME = 1,
            ATTRIBUTES = 2,
            LAST_SET = 4,
            SECURITY = 8
        }

#pragma warning disable IDE1006 // Naming Styles
        [DllImport("Advapi32.dll")]
        static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool watchSubtree, REG_NOTIFY_CHANGE notifyFilter, IntPtr hEvent, bool asynchronous);
#pragma warning restore IDE1006 // Naming Styles

        public static void HandleRegistryKeyChange(string key, Action callback)
        {
            var task = new Task(() =>
            {
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(key))
                {
                    if (regKey == null)
                    {
                        return;
                    }
                    while (true)
                    {
                        // With no event handle and asynchronous false, the call blocks until a
                        // value directly under this key is set, since subkeys are not watched.
                        RegNotifyChangeKeyValue(regKey.Handle.DangerousGetHandle(), false, REG_NOTIFY_CHANGE.LAST_SET, IntPtr.Zero, false);
                        callback();
                    }
                }
            }, TaskCreationOptions.LongRunning);
            task.Start();
        }
    }
}

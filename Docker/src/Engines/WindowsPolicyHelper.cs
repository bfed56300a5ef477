using Microsoft.Win32;

namespace Docker.Engines
{
    /// <summary>
    /// Reads the group policy values that Windows keeps under HKLM\SOFTWARE\Policies.
    /// </summary>
    public class WindowsPolicyHelper : IWindowsPolicyHelper
    {
        /// <summary>
        /// A policy counts as enabled when its value is set to a number other than 0; a missing key
        /// or value means the policy is not configured.
        /// </summary>
        public bool IsPolicyEnabled(string groupPath, string valueName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\" + groupPath))
            {
                return key?.GetValue(valueName) is int value && value != 0;
            }
        }
    }
}

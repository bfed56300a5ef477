/*
 * Enables a named privilege on the current process's access token through advapi32 calls, and
 * separately gathers lowercase OS name, release and build strings plus the installed UI language.
 * EnablePrivilege looks up the privilege's LUID, opens the process token, submits a one-entry
 * privilege list marked enabled, and closes the token handle on every exit path.
 * AdjustTokenPrivileges can return success while leaving the privilege unassigned, so the last
 * Win32 error is checked even after a true return. EnableTakeOwnershipPrivilege wraps this for the
 * take-ownership privilege and turns any exception into false. OsVersion reads its values from
 * WindowsOsInfo once at construction and substitutes "optout" for any null value.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Docker.Core
{
    internal static class TokenPrivileges
    {
        /// <summary>
        /// Combined with TokenAdjustPrivileges in EnablePrivilege as the desired access mask passed
        /// to OpenProcessToken.
        /// </summary>
        private const uint TokenQuery            = 0x00000008;
        private const uint TokenAdjustPrivileges = 0x00000020;
        /// <summary>
        /// Attribute value written into the single LuidAndAttributes entry to ask for the privilege
        /// to be turned on.
        /// </summary>
        private const uint SePrivilegeEnabled    = 0x00000002;
        /// <summary>
        /// Error code AdjustTokenPrivileges leaves behind when it returns true but the token did
        /// not hold every requested privilege.
        /// </summary>
        private const int  ErrorNotAllAssigned   = 1300;

        /// <summary>
        /// Sequential layout keeps the field order the native LUID uses: unsigned low part, then
        /// signed high part.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Luid
        {
            public uint  LowPart;
            public int   HighPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LuidAndAttributes
        {
            public Luid  Luid;
            public uint  Attributes;
        }

        /// <summary>
        /// Holds exactly one privilege entry inline rather than a variable-length array, so
        /// PrivilegeCount must stay 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TokenPrivilegesStruct
        {
            public uint              PrivilegeCount;
            public LuidAndAttributes Privileges;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out Luid luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        /// <summary>
        /// EnablePrivilege passes a buffer length of 0 and null previousState and returnLength, so
        /// the prior token state is never requested.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges,
            ref TokenPrivilegesStruct newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        // Enables SeTakeOwnershipPrivilege on the process token.
        // Best-effort: returns false when the privilege cannot be enabled.
        public static bool EnableTakeOwnershipPrivilege()
        {
            // Any exception from lookup, token open or adjustment becomes false; the caller learns
            // nothing about which step failed.
            try
            {
                EnablePrivilege("SeTakeOwnershipPrivilege");
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Enables the named privilege on the current process token.
        // Throws if the privilege cannot be looked up or assigned.
        public static void EnablePrivilege(string privilegeName)
        {
            if (privilegeName == null) throw new ArgumentNullException("privilegeName");

            Luid luid;
            // A null system name makes the lookup run against the local system.
            if (!LookupPrivilegeValue(null, privilegeName, out luid))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "LookupPrivilegeValue failed for " + privilegeName);

            // Starts as zero so the finally block can tell whether a token handle was actually
            // opened.
            IntPtr token = IntPtr.Zero;
            try
            {
                // GetCurrentProcess yields a pseudo-handle that needs no closing; only the token
                // handle is closed below.
                if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out token))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "OpenProcessToken failed");

                TokenPrivilegesStruct tokenPrivileges = new TokenPrivilegesStruct();
                tokenPrivileges.PrivilegeCount = 1;
                tokenPrivileges.Privileges.Luid = luid;
                tokenPrivileges.Privileges.Attributes = SePrivilegeEnabled;

                if (!AdjustTokenPrivileges(token, false, ref tokenPrivileges, 0, IntPtr.Zero, IntPtr.Zero))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "AdjustTokenPrivileges failed enabling " + privilegeName);

                // Read right after the call because a true return does not prove the privilege was
                // granted; for example an unelevated token lacking the privilege succeeds here but
                // leaves error 1300.
                int err = Marshal.GetLastWin32Error();
                if (err == ErrorNotAllAssigned)
                    throw new System.ComponentModel.Win32Exception(err, "Privilege " + privilegeName + " is not present in the current token (not elevated or removed by policy).");
            }
            finally
            {
                // Runs on every path, including the throws above, so the token handle is not
                // leaked.
                if (token != IntPtr.Zero) CloseHandle(token);
            }
        }
    }

    public class OsVersion
    {
        public OsVersion()
        {
            var windowsOsInfo = new WindowsOsInfo();
            OsMajorVersion = ToOsProperty(windowsOsInfo.Name);
            OsMinorVersion = ToOsProperty(windowsOsInfo.ReleaseId);
            OsPatchVersion = ToOsProperty(windowsOsInfo.BuildNumber);
            OsLanguage = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName; // eg fr, en
        }

        public string OsLanguage { get; }
        public string OsMajorVersion { get; }
        public string OsMinorVersion { get; }
        public string OsPatchVersion { get; }

        /// <summary>
        /// Lowercases the value and maps null to "optout"; for example a null BuildNumber makes
        /// OsPatchVersion "optout".
        /// </summary>
        private static string ToOsProperty(string text)
        {
            return text?.ToLower() ?? "optout";
        }
    }
}

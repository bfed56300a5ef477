using System;
using System.Security.Principal;
using Docker.Core.Logging;

namespace Docker.Installer
{
    /// <summary>
    /// Checks that an admin→per-user migration applies to the current user.
    /// </summary>
    internal static class MigrationUser
    {
        /// <summary>
        /// A migration is only valid for the account it was captured for. <paramref name="expectedSid"/>
        /// may be empty (it could not be captured), in which case any user matches.
        /// </summary>
        internal static bool IsSameUser(string expectedSid, string actualSid)
        {
            // An empty or null expected SID matches every account, including a null actual SID.
            if (string.IsNullOrEmpty(expectedSid))
                return true;
            // SIDs are compared without regard to case.
            return string.Equals(expectedSid, actualSid, StringComparison.OrdinalIgnoreCase);
        }
    }
}

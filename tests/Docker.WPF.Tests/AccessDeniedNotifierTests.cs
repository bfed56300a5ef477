/*
 * Tests AccessDeniedNotifier.CheckAccess for each membership level. An unattended refusal is
 * checked through the log text, and an interactive one through the toasts ShownToasts captures.
 */
using System.Security.Principal;
using Docker.Core;
using Docker.WPF;
using Xunit;

namespace Docker.WPF.Tests
{
    public class AccessDeniedNotifierTests
    {
        /// <summary>
        /// Sid has no setter and is never set, so it stays null.
        /// </summary>
        private class UsersGroup : IDockerUsersGroup
        {
            public SecurityIdentifier Sid { get; }
            public MembershipLevel CurrentUserMembership { get; set; }
        }

        /// <summary>
        /// Parses args as the command line and returns the notifier's answer for a user at this
        /// membership level.
        /// </summary>
        private static bool CheckAccess(MembershipLevel level, params string[] args)
        {
            var group = new UsersGroup { CurrentUserMembership = level };
            return new AccessDeniedNotifier(group, new CommandLineOptions(args)).CheckAccess();
        }

        [Fact]
        public void MembersPass()
        {
            Assert.True(CheckAccess(MembershipLevel.Ok));
        }

        [Fact]
        public void UnattendedRunsLogWhyAccessIsRefused()
        {
            Assert.False(CheckAccess(MembershipLevel.MustLogOut, "--unattended"));
            // The log text is searched for the reason shown for each level.
            Assert.Contains("You need to log out of Windows", new Logger("test").AllLogs());

            Assert.False(CheckAccess(MembershipLevel.NotMember, "--unattended"));
            Assert.Contains("You must be in the \"docker-users\" group", new Logger("test").AllLogs());
        }

        [Fact]
        public void InteractiveRunsAreRefusedWithAToast()
        {
            using (var toasts = new ShownToasts())
            {
                Assert.False(CheckAccess(MembershipLevel.NotMember));
                // The toast's title and lines appear joined by " | ".
                Assert.Contains("Docker Desktop - Access denied | You are not allowed to use Docker | You must be in the \"docker-users\" group", toasts.ToString());
            }
        }
    }
}

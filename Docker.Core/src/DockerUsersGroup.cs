using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using Docker.Core.Di;

namespace Docker.Core
{
    public enum MembershipLevel
    {
        /// <summary>The current logon holds the group.</summary>
        Ok,

        /// <summary>The user was added to the group after logging on; a new logon holds it.</summary>
        MustLogOut,

        NotMember
    }

    /// <summary>
    /// The local "docker-users" group, whose members may use the service's pipes.
    /// </summary>
    [ImplementedBy(typeof(DockerUsersGroup))]
    public interface IDockerUsersGroup
    {
        SecurityIdentifier Sid { get; }

        MembershipLevel CurrentUserMembership { get; }
    }

    public class DockerUsersGroup : IDockerUsersGroup
    {
        public const string GroupName = "docker-users";

        public SecurityIdentifier Sid => (SecurityIdentifier)new NTAccount(GroupName).Translate(typeof(SecurityIdentifier));

        /// <summary>
        /// Read from the logon token first, then from the group's members in the local accounts
        /// database.
        /// </summary>
        public MembershipLevel CurrentUserMembership
        {
            get
            {
                var identity = WindowsIdentity.GetCurrent();
                var sid = Sid;
                if (identity.Groups?.Contains(sid) == true)
                {
                    return MembershipLevel.Ok;
                }

                using (var context = new PrincipalContext(ContextType.Machine))
                using (var group = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, sid.Value))
                {
                    return group != null && group.GetMembers(true).Any(m => m.Sid == identity.User)
                        ? MembershipLevel.MustLogOut
                        : MembershipLevel.NotMember;
                }
            }
        }
    }
}

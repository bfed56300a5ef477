/*
 * Holds two boolean switches, IsRelaunchAsAdmin and RemoveSelf, with no logic of their own.
 */
namespace Docker.Installer
{
    public class RelaunchSwitches
    {
        public bool IsRelaunchAsAdmin { get; set; }

        public bool RemoveSelf { get; set; }
    }
}

/*
 * String constants for command names. The nested classes group slash-separated names by their
 * first path segment.
 */
namespace Docker.Core.gui
{
    public static class GuiCommands
    {
        public const string Info = "info";

        public static class AdminSettings
        {
            public const string Dump = "admin-settings/dump";
        }

        public static class VersionPacks
        {
            public const string OpenInstallWindows = "version-packs/open-install-windows";
        }

        public static class License
        {
            public const string Details = "license/details";
        }

        public static class Messages
        {
            public const string AskConfirmation = "messages/ask-confirmation";
        }
    }
}

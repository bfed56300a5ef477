/*
 * Adds to ActionNames the slash-separated route strings for installing app features, reading the
 * engine's status, and installing version packs or registering their file association.
 */
using System;

namespace Docker.Core.Backend
{
    public partial class ActionNames
    {
        static public partial class App
        {
            public const string InstallFeatures = "app/install-features";
        }

        static public partial class Engine
        {
            public const string Status = "engine/status";
        }

        static public partial class VersionPack
        {
            public const string Install = "version-packs/install";
            public const string RegisterFileAssociation = "version-packs/register-file-association";
        }
    }
}

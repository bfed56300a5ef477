/*
 * Immutable description of one installer package: version strings, the registry key, the product
 * display name, the prerequisites and ordered step lists for install, before-update and
 * before-uninstall. The constructor copies each sequence into its own list with ToList, so later
 * changes to the source sequences do not show here. A null sequence makes ToList throw. IsPatch
 * tells package preparation whether to patch an existing installation or to unpack a full one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Docker.Core.UpdateDownloader;

namespace Docker.Installer
{
    internal class Manifest
    {
        public Manifest(string version, string displayVersion, IEnumerable<IStep> actions,
                        IEnumerable<IPrerequisite> prerequisites,
                        string fromVersion, IEnumerable<IStep> beforeUpdateActions,
                        IEnumerable<IStep> beforeUninstallActions, string registryKey,
                        string productDisplayName)
        {
            Version = version;
            DisplayVersion = displayVersion;
            FromVersion = fromVersion;
            RegistryKey = registryKey;
            ProductDisplayName = productDisplayName;
            Actions = actions.ToList();
            PreRequisites = prerequisites.ToList();
            BeforeUpdateActions = beforeUpdateActions.ToList();
            BeforeUninstallActions = beforeUninstallActions.ToList();
        }

        public string Version { get; }
        public string DisplayVersion { get; }
        public string FromVersion { get; }
        public string RegistryKey { get; }
        public string ProductDisplayName { get; }
        public IList<IStep> Actions { get; }
        public IList<IStep> BeforeUpdateActions { get; }
        public IList<IStep> BeforeUninstallActions { get; }
        public IList<IPrerequisite> PreRequisites { get; }

        /// <summary>
        /// Any FromVersion other than the empty string marks a patch, and that includes null,
        /// because null != "" is true.
        /// </summary>
        public bool IsPatch => FromVersion != "";
    }
}

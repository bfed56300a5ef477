/*
 * Turns an installer manifest JSON document into a read-only Manifest that holds version and
 * channel data, three step lists (install, before-update, before-uninstall) and a list of
 * prerequisites. FromJson reads the named fields and fills defaults for the optional ones. It
 * passes each step array through ParseComponents, which builds a step for each "kind" string, and
 * a LINQ filter drops steps whose OS condition does not match the running Windows version.
 * Prerequisites go through ParsePrerequisites in the same way unless the caller asks to skip them.
 * These sequences are lazy until the constructor calls ToList, so parsing, filtering and
 * unknown-kind exceptions all happen inside the call to new Manifest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Data.Json;

namespace CommunityInstaller
{
    internal class Manifest
    {
        public string Version { get; }
        public string DisplayVersion { get; }

        public string Channel { get; }
        public string ChannelUrl { get; }

        // FromVersion specifies the version we need to upgrade from, empty string for full installer.
        public string FromVersion { get; }

        public IList<IStep> Actions { get; }

        public IList<IStep> BeforeUpdateActions { get; }
        public IList<IStep> BeforeUninstallActions { get; }

        public IList<IPrerequisite> PreRequisites { get; }

        public string RegistryKey { get; }
        public string ProductDisplayName { get; }

        public bool RegisterVisualStudioIntegration { get; }

        /// <summary>
        /// FromJson turns a missing "fromVersion" into "", so a manifest without that field is a
        /// full installer and any other value marks a patch.
        /// </summary>
        public bool IsPatch => FromVersion != "";

        public Manifest(string version, string displayVersion, IEnumerable<IStep> actions, IEnumerable<IPrerequisite> prerequisites, string channel, string channelUrl, string fromVersion, IEnumerable<IStep> beforeUpdateActions, IEnumerable<IStep> beforeUninstallActions, string registryKey, string productDisplayName, bool registerVisualStudioIntegration)
        {
            this.Version = version;
            this.DisplayVersion = displayVersion;
            this.Channel = channel;
            this.ChannelUrl = channelUrl;
            this.FromVersion = fromVersion;
            this.RegistryKey = registryKey;
            this.ProductDisplayName = productDisplayName;
            this.RegisterVisualStudioIntegration = registerVisualStudioIntegration;
            // ToList runs the deferred iterators and OS filters from FromJson here, so an
            // unrecognized kind throws InvalidOperationException from this constructor and the
            // lists stay fixed afterwards.
            this.Actions = actions.ToList();
            this.PreRequisites = prerequisites.ToList();
            this.BeforeUpdateActions = beforeUpdateActions.ToList();
            this.BeforeUninstallActions = beforeUninstallActions.ToList();
        }

        public static Manifest FromJson(ILogManager logManager, string json, bool skipPrerequisites, InstallerSettings installerSettings)
        {
            // Parse and GetObject throw if the text is not JSON or its root is not an object.
            // "version", "humanVersion" and "components" are read without defaults, so a missing
            // one throws, while every later field falls back to a default.
            var intermediateManifestObj = JsonValue.Parse(json).GetObject();

            var version = intermediateManifestObj.GetNamedString("version");
            var displayVersion = intermediateManifestObj.GetNamedString("humanVersion");
            var components = intermediateManifestObj.GetNamedArray("components");
            var beforeUpdates = intermediateManifestObj.GetNamedArray("beforeUpdate", new JsonArray());
            var beforeUninstall = intermediateManifestObj.GetNamedArray("beforeUninstall", new JsonArray());
            // With skipPrerequisites the real array is replaced by an empty one, so no
            // prerequisite objects are built and PreRequisites ends up empty.
            var prerequisites = skipPrerequisites ? new JsonArray() : intermediateManifestObj.GetNamedArray("prerequisites", new JsonArray());
            var channel = intermediateManifestObj.GetNamedString("channel", "");
            var channelUrl = intermediateManifestObj.GetNamedString("channelUrl", "");

            // The OS version is read once and captured by all three queries below, which run only
            // when the constructor enumerates them.
            var os = WindowsOSVersion.Get();

            // A step with no OSCondition is kept on every Windows version.
            var actions =
                from step in ParseComponents(components, installerSettings)
                where step.OSCondition == null || step.OSCondition.Match(os)
                select step;
            var beforeUpdateActions =
                from step in ParseComponents(beforeUpdates, installerSettings)
                where step.OSCondition == null || step.OSCondition.Match(os)
                select step;

            var beforeUninstallActions =
                from step in ParseComponents(beforeUninstall, installerSettings)
                where step.OSCondition == null || step.OSCondition.Match(os)
                select step;

            var fromVersion = intermediateManifestObj.GetNamedString("fromVersion", "");
            // Both registryKey and productDisplayName default to "Docker Desktop". The loader uses
            // RegistryKey to find the existing installation.
            var registryKey = intermediateManifestObj.GetNamedString("registryKey", "Docker Desktop");
            var productDisplayName = intermediateManifestObj.GetNamedString("productDisplayName", "Docker Desktop");

            // When the manifest leaves this out, Visual Studio integration is registered.
            var registerVisualStudioIntegration = intermediateManifestObj.GetNamedBoolean("registerVisualStudioIntegration", defaultValue: true);

            return new Manifest(version, displayVersion, actions, ParsePrerequisites(logManager, prerequisites), channel, channelUrl, fromVersion, beforeUpdateActions, beforeUninstallActions, registryKey, productDisplayName, registerVisualStudioIntegration);
        }

        /// <summary>
        /// Each entry must be an object with a "kind" string. Because this is an iterator, the
        /// first unknown kind throws only when the list is enumerated, and none of the
        /// prerequisites parsed before it are kept.
        /// </summary>
        private static IEnumerable<IPrerequisite> ParsePrerequisites(ILogManager logManager, JsonArray preRequisites)
        {
            foreach (var prereq in preRequisites)
            {
                var obj = prereq.GetObject();
                var kind = obj.GetNamedString("kind");
                switch (kind)
                {
                    case "osversion":
                        yield return OsVersionPreRequisite.FromJson(logManager, obj);
                        break;
                    case "service":
                        yield return ServicePreRequisite.FromJson(logManager, obj);
                        break;
                    default:
                        throw new InvalidOperationException("Unrecognized prerequisite kind: " + kind);
                }
            }
        }

        /// <summary>
        /// Builds one step per entry based on its kind. "setting" also gets the installer settings,
        /// and "killLockingProcesses" gets true when the UI runs unattended or quiet. Any other
        /// kind throws InvalidOperationException when enumerated.
        /// </summary>
        private static IEnumerable<IStep> ParseComponents(JsonArray components, InstallerSettings installerSettings)
        {
            foreach (var component in components)
            {
                var obj = component.GetObject();
                var kind = obj.GetNamedString("kind");
                switch (kind)
                {
                    case "service":
                        yield return ServiceAction.FromJson(obj);
                        break;
                    case "shortcut":
                        yield return ShortcutAction.FromJson(obj);
                        break;
                    case "autostart":
                        yield return AutoStartAction.FromJson(obj);
                        break;
                    case "path":
                        yield return PathAction.FromJson(obj);
                        break;
                    case "exec":
                        yield return ExecAction.FromJson(obj);
                        break;
                    case "group":
                        yield return CreateGroupAction.FromJson(obj);
                        break;
                    case "addToGroup":
                        yield return AddToGroupAction.FromJson(obj);
                        break;
                    case "setting":
                        yield return SettingsUpdateAction.FromJson(obj, installerSettings);
                        break;
                    case "enableFeatures":
                        yield return EnableFeaturesAction.FromJson(obj);
                        break;
                    case "killLockingProcesses":
                        yield return KillLockingProcessesAction.FromJson(obj, installerSettings.UISettings.Unattended || installerSettings.UISettings.Quiet);
                        break;
                    default:
                        throw new InvalidOperationException("Unrecognized action kind: " + kind);
                }
            }
        }
    }
}

/*
 * Turns a manifest's prerequisites and components arrays into prerequisite checks and installer
 * steps by matching each element's "kind" string to an enum and calling that type's FromJson
 * factory. The two implementations share the same shape: PerUserParser handles a reduced set of
 * kinds with per-user factories, while AdminParser covers every kind and uses admin factories
 * where both variants exist. All four methods are lazy iterators, so nothing is parsed and no
 * exception is thrown until the caller enumerates the result.
 */
using Docker.Core.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using Docker.Core.UpdateDownloader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Docker.Installer
{
    /// <summary>
    /// Passed into Manifest.FromJson by both ExtractManifestStep and ManifestLoader.
    /// </summary>
    internal interface IManifestParser
    {
        IEnumerable<IPrerequisite> ParsePrerequisites(JArray preRequisites);
        IEnumerable<IStep> ParseComponents(JArray components, InstallerSettings installerSettings);
    }

    /// <summary>
    /// Matched case-insensitively against each prerequisite's "kind" field, so "osversion" and
    /// "OsVersion" both select OsVersion.
    /// </summary>
    internal enum PrerequisitesKind
    {
        OsVersion,
        Service
    }
    
    internal class PerUserParser : IManifestParser
    {
        public IEnumerable<IPrerequisite> ParsePrerequisites(JArray preRequisites)
        {
            foreach (var p in preRequisites)
            {
                var kind = p.Value<string>("kind");
                // An unknown or missing kind ends enumeration with an exception, unlike
                // components, where unknown kinds are skipped.
                if (!Enum.TryParse(kind, true, out PrerequisitesKind prerequisiteKind))
                {
                    throw new InvalidOperationException("Unrecognized prerequisite kind: " + kind);
                }

                // Service prerequisites parse successfully but yield nothing here, so per-user
                // mode runs no service check.
                switch (prerequisiteKind)
                {
                    case PrerequisitesKind.OsVersion:
                        yield return OsVersionPreRequisite.FromJson(p);
                        continue;
                }
            }
        }
        public IEnumerable<IStep> ParseComponents(JArray components, InstallerSettings installerSettings)
        {
            foreach (var c in components)
            {
                var kind = c.Value<string>("kind");
                // A kind that is not in ComponentsKind is logged and skipped instead of failing
                // the manifest, so one unrecognised entry does not stop the remaining components.
                if (!Enum.TryParse(kind, true, out ComponentsKind componentKind))
                {
                    new Logger(typeof(PerUserParser)).Info("Ignoring deprecated action: " + kind);
                    continue;
                }

                // Service, Group, AddToGroup and EnableFeatures fall to the default branch and
                // produce no step in per-user mode.
                switch (componentKind)
                {
                    case ComponentsKind.Shortcut:
                        yield return ShortcutAction.PerUserFromJson(c);
                        continue;
                    case ComponentsKind.Autostart:
                        yield return AutoStartAction.FromJson(c);
                        continue;
                    case ComponentsKind.Path:
                        yield return PathAction.PerUserFromJson(c);
                        continue;
                    case ComponentsKind.Exec:
                        yield return ExecAction.PerUserFromJson(c);
                        continue;
                    default:
                        continue;
                }
            }
        }
    }

    /// <summary>
    /// Handles every prerequisite and component kind, using the admin variants of the shortcut,
    /// path and exec factories.
    /// </summary>
    internal class AdminParser : IManifestParser
    {
        public IEnumerable<IPrerequisite> ParsePrerequisites(JArray preRequisites)
        {
            foreach (var p in preRequisites)
            {
                var kind = p.Value<string>("kind");
                if (!Enum.TryParse(kind, true, out PrerequisitesKind prerequisiteKind))
                {
                    throw new InvalidOperationException("Unrecognized prerequisite kind: " + kind);
                }

                switch (prerequisiteKind)
                {
                    case PrerequisitesKind.OsVersion:
                        yield return OsVersionPreRequisite.FromJson(p);
                        continue;
                    case PrerequisitesKind.Service:
                        yield return ServicePreRequisite.FromJson(p);
                        continue;
                }
            }
        }
        public IEnumerable<IStep> ParseComponents(JArray components, InstallerSettings installerSettings)
        {
            foreach (var c in components)
            {
                var kind = c.Value<string>("kind");
                if (!Enum.TryParse(kind, true, out ComponentsKind componentKind))
                {
                    new Logger(typeof(AdminParser)).Info("Ignoring deprecated action: " + kind);
                    continue;
                }
                switch (componentKind)
                {
                    case ComponentsKind.Service:
                        yield return ServiceAction.FromJson(c);
                        continue;
                    case ComponentsKind.Shortcut:
                        yield return ShortcutAction.AdminFromJson(c);
                        continue;
                    case ComponentsKind.Autostart:
                        yield return AutoStartAction.FromJson(c);
                        continue;
                    case ComponentsKind.Path:
                        yield return PathAction.AdminFromJson(c);
                        continue;
                    case ComponentsKind.Exec:
                        yield return ExecAction.AdminFromJson(c);
                        continue;
                    case ComponentsKind.Group:
                        yield return CreateGroupAction.FromJson(c);
                        continue;
                    case ComponentsKind.AddToGroup:
                        yield return AddToGroupAction.FromJson(c);
                        continue;
                    case ComponentsKind.EnableFeatures:
                        // This is the only factory that also reads installer settings: it receives
                        // the UI backend mode along with the JSON element.
                        yield return EnableFeaturesAction.FromJson(c, installerSettings.UISettings.BackendMode);
                        continue;
                    default:
                        continue;
                }
            }
        }
    }
    
    /// <summary>
    /// Matched case-insensitively against each component's "kind" field; for example, "addtogroup"
    /// selects AddToGroup.
    /// </summary>
    internal enum ComponentsKind
    {
        Service,
        Shortcut,
        Autostart,
        Path,
        Exec,
        Group,
        AddToGroup,
        EnableFeatures
    }
}

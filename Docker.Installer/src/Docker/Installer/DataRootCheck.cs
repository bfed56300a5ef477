using System;
using System.Collections.Generic;
using System.IO;
using Docker.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Docker.Installer
{
    // Blocks an update when Docker Desktop's data root (WSL distro images, Hyper-V and Windows
    // containers storage) is inside the installation directory, since that directory is replaced
    // on every update.
    internal static class DataRootCheck
    {
        // keys in the Docker Desktop settings file that hold a data root
        private static readonly string[] SettingsKeys = { "DataFolder", "CustomWslDistroDir", "SailorDataFolder" };
        // keys in the install settings file that hold a data root
        private static readonly string[] InstallSettingsKeys = { "wslDefaultDataRoot", "hyperVDefaultDataRoot", "sailorDefaultDataRoot", "windowsContainersDefaultDataRoot" };

        // Checks the data roots recorded in the settings files and in the install settings file
        // (per-user or machine-wide).
        internal static void ThrowIfRecordedRootInside(string installPath, bool perUser, ILogger log)
        {
            // perUser only decides which install settings file is read. Both settings files are
            // always considered.
            string installSettingsRecordedPath = perUser ? Paths.PerUserInstallSettingsJson : Paths.InstallSettingsJson;
            ThrowIfUnderInstallDir(installPath,
                FromSettingsFiles(Paths.SettingsStoreJson, Paths.SettingsJson, installSettingsRecordedPath, log), log);
        }

        // Throws ArgumentException when any of the given locations is inside installPath.
        internal static void ThrowIfUnderInstallDir(string installPath, IEnumerable<KeyValuePair<string, string>> dataRoots, ILogger log)
        {
            // The first offending root throws. Later roots are not reported.
            foreach (var root in dataRoots)
            {
                string error = Check(installPath, root.Key, root.Value, log);
                if (error != null)
                    throw new ArgumentException(error);
            }
        }

        // Returns the reason the location blocks the update, or null.
        // Relative paths are ignored.
        internal static string Check(string installPath, string label, string dataRoot, ILogger log)
        {
            // A blank data root or install path never blocks the update.
            if (string.IsNullOrWhiteSpace(dataRoot) || string.IsNullOrWhiteSpace(installPath))
                return null;
            bool isUnder;
            try
            {
                // Relative paths are logged and skipped, not resolved against the current
                // directory.
                if (!Path.IsPathRooted(dataRoot))
                {
                    log?.Info($"Data root check: ignoring relative path '{dataRoot}' ({label})");
                    return null;
                }
                isUnder = Paths.IsUnder(dataRoot, installPath);
            }
            catch (Exception ex)
            {
                // Any error during the comparison, such as invalid path characters, is logged and
                // lets the update go ahead.
                log?.Warning($"Data root check: could not validate '{dataRoot}' ({label}): {ex.Message}");
                return null;
            }
            if (!isUnder)
                return null;
            // This text is shown to the user. The label names the flag or settings file that holds
            // the path.
            return $"The data root '{dataRoot}' ({label}) is inside the installation directory '{installPath}', which is replaced on every update. Updating would delete all Docker data stored there. Move the data root out of the installation directory first: in a running Docker Desktop, use Settings > Resources > Advanced > Disk image location; otherwise change the value where it is set.";
        }

        // Data roots given on the command line.
        internal static IEnumerable<KeyValuePair<string, string>> FromFlags(UISettings ui)
        {
            // The label is the command-line flag name, so an error names the flag to change. A
            // null or blank value is skipped by Check.
            yield return new KeyValuePair<string, string>("--wsl-default-data-root", ui.WSLDefaultDataRoot);
            yield return new KeyValuePair<string, string>("--hyper-v-default-data-root", ui.HyperVDefaultDataRoot);
            yield return new KeyValuePair<string, string>("--windows-containers-default-data-root", ui.WindowsContainersDefaultDataRoot);
        }

        // Data roots found in the settings file and the install settings file.
        internal static IEnumerable<KeyValuePair<string, string>> FromSettingsFiles(string settingsStorePath, string legacySettingsPath, string installSettingsPath, ILogger log)
        {
            // The store file and the legacy file are exclusive. The legacy file is read only when
            // the store file is missing, blank or unreadable. The install settings file is always
            // read.
            var results = new List<KeyValuePair<string, string>>();
            var storeSettings = ReadObject(settingsStorePath, log);
            if (storeSettings != null)
            {
                AddPaths(results, settingsStorePath, storeSettings, SettingsKeys);
            }
            else
            {
                // Fall back to the legacy settings file when settings-store.json can't be read.
                AddPaths(results, legacySettingsPath, ReadObject(legacySettingsPath, log), SettingsKeys);
            }
            AddPaths(results, installSettingsPath, ReadObject(installSettingsPath, log), InstallSettingsKeys);
            return results;
        }

        private static JObject ReadObject(string path, ILogger log)
        {
            try
            {
                var json = File.ReadAllText(path);
                // A blank file counts as missing. JSON whose root is not an object makes Parse
                // throw, which leads to the warning below.
                return string.IsNullOrWhiteSpace(json) ? null : JObject.Parse(json);
            }
            catch (FileNotFoundException)
            {
                // A missing file or folder is treated as normal and logged nothing.
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch (Exception ex)
            {
                log?.Warning($"Data root check: could not read {path}: {ex.Message}");
                return null;
            }
        }

        private static void AddPaths(List<KeyValuePair<string, string>> results, string path, JObject obj, string[] keys)
        {
            if (obj == null)
                return;
            foreach (var key in keys)
            {
                // Keys match regardless of case. Values that are not strings, including JSON null,
                // are skipped.
                if (obj.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var token)
                    && token.Type == JTokenType.String)
                {
                    // The label reads like "DataFolder in <settings path>", so the error message
                    // points to the file to edit.
                    results.Add(new KeyValuePair<string, string>($"{key} in {path}", token.Value<string>()));
                }
            }
        }
    }
}

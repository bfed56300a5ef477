/*
 * Decides whether an existing per-machine installation may be migrated to a per-user one. It reads
 * the backend mode and the service flags from the settings store or settings.json, and the
 * container and service flags from install-settings.json. Check runs the reads, then passes the
 * values to the pure Evaluate, and appends every read error to the rule failures. A Result is
 * eligible only when it holds no failures, so an unreadable file blocks migration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Docker.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Docker.Installer
{
    /// <summary>
    /// Decides whether a per-machine installation can be migrated to a per-user installation, based
    /// on the install settings of the existing installation. Only the WSL 2 and Docker VMM backends are eligible.
    /// </summary>
    static class MigrationEligibility
    {
        internal class Result
        {
            public Result(IReadOnlyList<string> failures)
            {
                // A null list becomes an empty one, which makes the Result eligible.
                Failures = failures ?? new List<string>();
            }

            public IReadOnlyList<string> Failures { get; }

            /// <summary>
            /// Eligibility is exactly an empty failure list, so any single rule or read failure
            /// blocks migration.
            /// </summary>
            public bool IsEligible => Failures.Count == 0;

            public string ErrorMessage
            {
                get
                {
                    if (IsEligible) return null;
                    // Each failure goes on its own indented bullet line. For two failures the
                    // message is the header line, two lines starting with "  - " and then the
                    // closing advice.
                    string details = string.Join(Environment.NewLine, Failures.Select(f => "  - " + f));
                    return "Cannot migrate this per-machine installation to a per-user installation because:"
                        + Environment.NewLine + details + Environment.NewLine
                        + "Please resolve these and try again, or uninstall the existing installation first.";
                }
            }
        }

        /// <summary>
        /// Pure decision: given the values read from the existing install settings, decide whether
        /// the migration is allowed, and collect any failures.
        /// </summary>
        internal static Result Evaluate(string backendMode, bool noWindowsContainers, bool alwaysRunService, bool runWinServiceInWslMode)
        {
            var failures = new List<string>();

            // A null backend fails this rule and shows as "unknown". Example: Evaluate("wsl-2",
            // false, true, false) yields two failures, one for Windows containers and one for
            // alwaysRunService.
            if (backendMode != "wsl-2" && backendMode != "docker-vmm")
            {
                failures.Add($"The backend must be WSL 2 or Docker VMM (current backend: {backendMode ?? "unknown"}).");
            }
            if (!noWindowsContainers)
            {
                failures.Add("Docker Desktop cannot be installed with Windows containers support (noWindowsContainers must be true in install-settings.json).");
            }
            if (alwaysRunService)
            {
                failures.Add("The Docker service must not be set to always run (alwaysRunService must be false in install-settings.json).");
            }
            if (runWinServiceInWslMode)
            {
                failures.Add("The Windows service must not run in WSL mode (runWinServiceInWslMode must be false).");
            }

            return new Result(failures);
        }

        /// <summary>
        /// Reads the install settings of the existing installation (settings store + install-settings.json)
        /// and evaluates the migration eligibility. Any read failure becomes an eligibility failure so
        /// migration fails closed.
        /// </summary>
        internal static Result Check(ILogger log, bool noWindowsContainersDefault)
        {
            var readFailures = new List<string>();

            // When the backend read fails it returns null, so Evaluate also adds a backend failure
            // alongside the read failure.
            string backendMode = ReadBackendMode(log, readFailures);
            // The default for noWindowsContainers comes from the caller, and it is used when
            // install-settings.json is missing, empty, lacks the key or cannot be parsed.
            bool noWindowsContainers = ReadInstallSettingsBool("noWindowsContainers", log, readFailures, noWindowsContainersDefault);
            bool alwaysRunService = ReadInstallSettingsBool("alwaysRunService", log, readFailures, false);
            bool runWinServiceInWslMode = ReadRunWinServiceInWslMode(log, readFailures);

            var result = Evaluate(backendMode, noWindowsContainers, alwaysRunService, runWinServiceInWslMode);

            // When nothing failed to read, the Result from Evaluate is returned as is.
            if (readFailures.Count == 0)
                return result;

            // The read failures come after the rule failures, so the message lists rule problems
            // first.
            var failures = new List<string>(result.Failures);
            failures.AddRange(readFailures);
            return new Result(failures);
        }

        private static string ReadBackendMode(ILogger log, List<string> readFailures)
        {
            // The settings store is preferred whenever it exists. Otherwise settings.json is used,
            // and the flag also tells GetBackendMode which format to parse.
            bool useSettingsStore = File.Exists(Paths.SettingsStoreJson);
            string path = useSettingsStore ? Paths.SettingsStoreJson : Paths.SettingsJson;
            // This check only fails when the settings store is absent and settings.json is missing
            // too. A missing file is not an error.
            if (!File.Exists(path))
                return "wsl-2"; // backend defaults to WSL 2 when nothing is recorded

            try
            {
                return InstallWorkflow.GetBackendMode(File.ReadAllText(path), useSettingsStore);
            }
            catch (Exception ex)
            {
                log?.Warning($"Migration eligibility: could not read backend mode from {path}: {ex}");
                readFailures.Add($"could not read the backend mode from {path}.");
                return null;
            }
        }

        private static bool ReadInstallSettingsBool(string key, ILogger log, List<string> readFailures, bool defaultValue)
        {
            string path = Paths.InstallSettingsJson;
            // A missing or zero-length file returns the default without recording a failure,
            // because JObject.Parse would throw on empty text.
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
                return defaultValue;

            try
            {
                JObject parsed = JObject.Parse(File.ReadAllText(path));
                // The key is matched ignoring case. A value that cannot convert to bool throws,
                // and the catch below handles it.
                return parsed.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var token)
                    ? token.Value<bool>()
                    : defaultValue;
            }
            catch (Exception ex)
            {
                log?.Warning($"Migration eligibility: could not read {key} from {path}: {ex}");
                readFailures.Add($"could not read {key} from {path}.");
                // The default returned here does not decide the outcome, because the recorded read
                // failure already makes the Result ineligible.
                return defaultValue;
            }
        }

        private static bool ReadRunWinServiceInWslMode(ILogger log, List<string> readFailures)
        {
            bool useSettingsStore = File.Exists(Paths.SettingsStoreJson);
            // The same file choice as ReadBackendMode, so both values come from the same source.
            string path = useSettingsStore ? Paths.SettingsStoreJson : Paths.SettingsJson;
            if (!File.Exists(path))
                return false;

            try
            {
                JObject parsed = JObject.Parse(File.ReadAllText(path));
                // The key spelling follows the chosen file's format. The lookup below ignores case
                // anyway.
                string key = useSettingsStore ? "RunWinServiceInWslMode"
                                              : "runWinServiceInWslMode";
                return parsed.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var token)
                    ? token.Value<bool>()
                    : false;
            }
            catch (Exception ex)
            {
                log?.Warning($"Migration eligibility: could not read runWinServiceInWslMode from {path}: {ex}");
                readFailures.Add($"could not read runWinServiceInWslMode from {path}.");
                return false;
            }
        }
    }
}

using System;
using System.IO;
using Docker.Core.Logging;
using Newtonsoft.Json;

namespace Docker.Installer
{
    /// <summary>
    /// Persisted progress of an admin→per-user migration.
    /// </summary>
    public class MigrationState
    {
        /// <summary>
        /// Phases are written in order: Started, TearingDown, AdminUninstalled; the file is deleted
        /// on success or after a restore.
        /// </summary>
        public MigrationPhase Phase { get; set; }
        /// <summary>Full install base path of the admin installation being (or already) removed.</summary>
        public string AdminBasePath { get; set; }
        /// <summary>Path to the installer package.</summary>
        public string PackagePath { get; set; }
        /// <summary>
        /// Build number of the admin installation, taken from ExistingInstallation.BuildNumber.
        /// </summary>
        public string FromVersion { get; set; }
        /// <summary>UTC time of the last phase transition.</summary>
        public DateTime Timestamp { get; set; }
        /// <summary>True if the migration failed and the previous installation could not be restored.</summary>
        public bool Failed { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Every operation swallows exceptions and only logs, so a bad state file never aborts the
    /// installer.
    /// </summary>
    internal static class MigrationStateFile
    {
        /// <summary>Persist the state to disk. Returns false (never throws) if the file cannot be written.</summary>
        public static bool Write(MigrationState state, string path, ILogger logger = null)
        {
            try
            {
                // The timestamp is stamped here on every write, so callers need not set it.
                state.Timestamp = DateTime.UtcNow;
                string json = JsonConvert.SerializeObject(state, Formatting.Indented);
                File.WriteAllText(path, json);
                return true;
            }
            catch (Exception e)
            {
                logger?.Warning("Failed to write migration state file, ignoring: " + e.Message);
                return false;
            }
        }

        /// <summary>Reads the state; returns null if the file is missing or invalid (never throws).</summary>
        public static MigrationState Read(string path, ILogger logger)
        {
            if (!File.Exists(path))
                return null;

            try
            {
                string json = File.ReadAllText(path);
                // Unknown or missing properties are accepted by the serializer; only malformed
                // JSON gives null.
                return JsonConvert.DeserializeObject<MigrationState>(json);
            }
            catch (Exception e)
            {
                logger?.Warning("Failed to read migration state file, ignoring: " + e.Message);
                return null;
            }
        }

        public static void Delete(string path, ILogger logger)
        {
            try
            {
                // File.Delete does not throw when the file is already absent.
                File.Delete(path);
            }
            catch (Exception e)
            {
                logger?.Warning("Failed to delete migration state file, ignoring: " + e.Message);
            }
        }
    }
}

using System;
using System.IO;
using Docker.Core.Logging;
using Newtonsoft.Json;

namespace Docker.Installer
{
    /// <summary>
    /// Persisted progress of an update, so that a later run can recover from one that was killed.
    /// </summary>
    public class UpdateState
    {
        public UpdatePhase Phase { get; set; }
        public string StagingPath { get; set; }
        public string LivePath { get; set; }
        public string BackupPath { get; set; }
        public string FromVersion { get; set; }
        public string ToVersion { get; set; }
        /// <summary>True once a failed update was rolled back; such a state needs no recovery.</summary>
        public bool Failed { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>Whether the service was running before the old version was torn down.</summary>
        public bool ServiceWasRunning { get; set; }
    }

    /// <summary>
    /// Reads and writes the update state file; every operation only logs its errors, so a bad
    /// state file never aborts the installer.
    /// </summary>
    internal static class UpdateStateFile
    {
        public static UpdateState Read(ILogger logger)
        {
            var path = Paths.UpdateStateJson;
            if (!File.Exists(path))
                return null;
            try
            {
                return JsonConvert.DeserializeObject<UpdateState>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                logger?.Warning("Failed to read update state file, ignoring: " + e.Message);
                return null;
            }
        }

        public static void Write(UpdateState state, ILogger logger)
        {
            try
            {
                File.WriteAllText(Paths.UpdateStateJson, JsonConvert.SerializeObject(state, Formatting.Indented));
            }
            catch (Exception e)
            {
                logger?.Warning("Failed to write update state file, ignoring: " + e.Message);
            }
        }

        public static void Delete(ILogger logger)
        {
            try
            {
                File.Delete(Paths.UpdateStateJson);
            }
            catch (Exception e)
            {
                logger?.Warning("Failed to delete update state file, ignoring: " + e.Message);
            }
        }
    }
}

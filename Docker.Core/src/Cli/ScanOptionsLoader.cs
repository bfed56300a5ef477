/*
 * Sets the "path" entry in the scan configuration JSON to the given value, keeping every other
 * existing top-level entry and creating the file if it is absent.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Docker.Core.Cli
{
    public class ScanOptionsLoader
    {
        public static void Configure(string snykPath)
        {
            var options = new Dictionary<string, object>();

            var filePath = Paths.DockerScanConfigFile;

            if (File.Exists(filePath))
            {
                JsonConvert.PopulateObject(File.ReadAllText(filePath), options);
            }

            options["path"] = snykPath;

            // The helper returns the path after creating the parent directory; CreateText then
            // overwrites any existing file.
            using (var sw = File.CreateText(Paths.EnsureParentDirectoryIsCreated(filePath)))
            {
                var serializer = new JsonSerializer { Formatting = Formatting.Indented };
                serializer.Serialize(sw, options);
            }
        }
    }
}

using System;
using System.IO;
using System.Text.RegularExpressions;
using Docker.Core.Logging;

namespace Docker.Core.WindowsDaemon
{
    public class Certd : ICertd
    {
        public delegate void WriteDelegate(string destinationFilePath, string inputFilePath);

        readonly ILogger _logger = new Logger("Certd");
        private WriteDelegate _write;
        public string PortSeparator;

        public void Copy(string sourceDirectory, string rootDestinationPath, string portSeparator,
            WriteDelegate write)
        {
            try
            {
                if (!Directory.Exists(sourceDirectory))
                    return;

                PortSeparator = portSeparator;
                _write = write;

                ParseDirectoryToCopyCertsInDb(sourceDirectory, rootDestinationPath);
            }
            catch (Exception e)
            {
                _logger.Warning($"Failed to copy certs: {e}");
            }
        }

        private void ParseDirectoryToCopyCertsInDb(string directory, string destination)
        {
            foreach (var subdirectory in Directory.GetDirectories(directory))
            {
                string name = new FileInfo(subdirectory).Name;
                name = FixFolderName(name);

                // Destination segments are always joined with "/", whatever the platform
                // separator.
                ParseDirectoryToCopyCertsInDb(subdirectory, destination + "/" + name);
            }

            foreach (var fileName in Directory.GetFiles(directory))
            {
                try
                {
                    _write.Invoke(destination + "/" + new FileInfo(fileName).Name, fileName);
                }
                catch (Exception e)
                {
                    _logger.Warning($"Failed to copy certs file: {e}");
                }
            }
        }

        public string FixFolderName(string folder)
        {
            var separators = new[] { "_", "\uF03A" };

            // The separator must be followed only by digits up to the end; with PortSeparator ":"
            // the name "registry_5000" becomes "registry:5000", while "my_registry" is unchanged.
            // Only the last occurrence of the first matching separator is replaced.
            foreach (var separator in separators)
                if (new Regex($@"[{separator}](\d+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant)
                    .Match(folder).Success)
                {
                    var lastIndexOfSeperator = folder.LastIndexOf(separator);
                    folder = folder.Remove(lastIndexOfSeperator, 1).Insert(lastIndexOfSeperator, PortSeparator);
                    break;
                }

            return folder;
        }
    }
}

/*
 * Reads the enterprise configuration file from disk and turns it into a validated
 * EnterpriseConfigurationFile. Get returns null when the edition is not enterprise, the file is
 * missing or empty, or reading fails, logging failures instead of throwing. ParseJson rejects any
 * version other than the default one, and CheckJson runs that check while letting exceptions reach
 * the caller. DumpDefaultConfiguration writes the Default() template as indented JSON.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Docker.Core
{
    public class IncompatibleAdminSettingsException : Exception
    {
    }

    public class EnterpriseConfigurationFileLoader : IEnterpriseConfigurationFileLoader
    {
        private readonly string _file;
        private readonly IEdition _edition;
        private readonly ILogger _logger = new Logger(typeof(EnterpriseConfigurationFileLoader));

        /// <summary>
        /// Reads from Paths.DesktopConfigFile; the internal constructor accepts any path.
        /// </summary>
        public EnterpriseConfigurationFileLoader(IEdition edition)
            : this(Paths.DesktopConfigFile, edition)
        {
        }

        internal EnterpriseConfigurationFileLoader(string file, IEdition edition)
        {
            _file = file;
            _edition = edition;
        }

        public EnterpriseConfigurationFile Get()
        {
            // The edition is checked first, so non-enterprise installs never touch the file; a
            // zero-length file counts as no configuration.
            if (!_edition.IsEnterprise() || !File.Exists(_file) || new FileInfo(_file).Length == 0)
            {
                return null;
            }

            try
            {
                using (StreamReader r = File.OpenText(_file))
                {
                    return ParseJson(r).Validate();
                }
            }
            catch (Exception e)
            {
                // Any exception from opening, parsing, the version check or Validate ends here and
                // makes Get return null.
                _logger.Error("Unable to read configuration file: " + e.Message);
            }

            return null;
        }

        public string GetAsJson()
        {
            try
            {
                // A null from Get serializes to the JSON text null; UNKNOWN is returned only if
                // serialization itself throws.
                return JsonConvert.SerializeObject(Get());
            }
            catch
            {
                return "UNKNOWN";
            }
        }

        private static EnterpriseConfigurationFile ParseJson(TextReader reader)
        {
            JsonSerializer serializer = new JsonSerializer();
            EnterpriseConfigurationFile config = (EnterpriseConfigurationFile)serializer.Deserialize(reader, typeof(EnterpriseConfigurationFile));
            // A throwaway default instance is built only to read its version, which is 2.
            if (config.ConfigurationFileVersion != EnterpriseConfigurationFile.Default().ConfigurationFileVersion)
            {
                throw new IncompatibleAdminSettingsException();
            }
            return config;
        }

        public static void DumpDefaultConfiguration(string file)
        {
            try
            {
                // Parent folders are created first; any failure is rewrapped as a DockerException
                // naming the target file.
                using (var w = File.CreateText(Paths.EnsureParentDirectoryIsCreated(file)))
                {
                    var jsonSerializer = new JsonSerializer { Formatting = Formatting.Indented };
                    jsonSerializer.Serialize(w, EnterpriseConfigurationFile.Default());
                }
            }
            catch (Exception e)
            {
                throw new DockerException("Could not save configuration scheme to " + file + ": " + e.Message, e);
            }
        }

        public void CheckJson()
        {
            // Unlike Get, this neither calls Validate nor catches exceptions, so a malformed or
            // incompatible file surfaces to the caller.
            if (!_edition.IsEnterprise() || !File.Exists(_file))
            {
                return;
            }

            using (StreamReader r = File.OpenText(_file))
            {
                ParseJson(r);
            }
        }
    }
}

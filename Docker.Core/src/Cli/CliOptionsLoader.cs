/*
 * Loads and saves the client configuration file as CliOptions, applying enterprise configuration
 * on both paths. Get reads the file with retries, verifies it against enterprise configuration
 * when one exists, and fills an empty credsStore. When the file or its directory is missing, Get
 * builds defaults, lets enterprise configuration override them and writes them out. Every save
 * reloads enterprise configuration and verifies before writing, and every read and write goes
 * through Retry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Docker.Core.Cli
{
    internal class CliOptionsLoader : ICliOptionsLoader
    {
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
        private readonly IChannel _channel;

        public CliOptionsLoader(IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader, IChannel channel)
        {
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
            _channel = channel;
        }

        public CliOptions Get()
        {
            // This may be null; the null-conditional calls below then skip verification and
            // overrides.
            var enterpriseConfigurationFile = _enterpriseConfigurationFileLoader.Get();
            try
            {
                var cliOptions = new CliOptions(ReadFile(Paths.DockerClientConfigFile));
                enterpriseConfigurationFile?.VerifyCliOptions(cliOptions);
                // An empty credsStore is set to "desktop" and written back, so the file matches
                // what callers get.
                if (string.IsNullOrEmpty(cliOptions.CredStore))
                {
                    var dictionary = cliOptions.GetAsDictionary();
                    dictionary["credsStore"] = "desktop";
                    // Save verifies the modified options again before writing.
                    Save(dictionary);
                    return new CliOptions(dictionary);
                }

                return cliOptions;
            }
            catch (IOException e) when (e is DirectoryNotFoundException || e is FileNotFoundException)
            {
                // This is a workaround for a race condition where Directory.Exists(dir) returns false, 
                // but the next call to File.Exists(filePath) succeeds. 
                // We wait briefly and retry until the directory is created.
                if (File.Exists(Paths.DockerClientConfigFile))
                {
                    Thread.Sleep(TimeSpan.FromMilliseconds(50));
                    // Recursive retry: it repeats, 50 ms apart, for as long as the file exists and
                    // reading still throws one of these two exceptions.
                    return Get();
                }

                // The defaults depend on the channel's public-preview flag.
                var cliOptions = new CliOptions(_channel.IsPublicPreview);
                enterpriseConfigurationFile?.OverrideCliOptions(cliOptions);
                try
                {
                    Save(cliOptions);
                }
                catch (Exception exception)
                {
                    // The write failure is wrapped with the target path and the inner message; the
                    // defaults are then not returned.
                    throw new DockerException(
                        $"Could not save cli configuration to {Paths.DockerClientConfigFile}: {exception.Message}",
                        exception);
                }

                return cliOptions;
            }
        }

        /// <summary>
        /// Each call re-reads the file through Get, so it can also create the defaults file.
        /// </summary>
        Dictionary<string, object> ICliOptionsLoader.GetAsDictionary()
        {
            return Get().GetAsDictionary();
        }

        public void Save(Dictionary<string, object> options)
        {
            Save(new CliOptions(options));
        }

        private void Save(CliOptions options)
        {
            var enterpriseConfigurationFile = _enterpriseConfigurationFileLoader.Get();
            enterpriseConfigurationFile?.VerifyCliOptions(options);
            WriteFile(options.Json, Paths.DockerClientConfigFile);
        }

        private static void WriteFile(string json, string path)
        {
            Paths.EnsureParentDirectoryIsCreated(path);
            Retry(() =>
            {
                using (var sw = new StringWriter())
                {
                    var serializer = new JsonSerializer { Formatting = Formatting.Indented };
                    // The JSON is parsed and re-serialized with indentation; invalid JSON throws
                    // inside Retry and is attempted five times before it propagates.
                    serializer.Serialize(sw, JObject.Parse(json));
                    // Encoding.UTF8.GetBytes adds no byte-order mark, so the file is written as
                    // UTF-8 without a BOM.
                    File.WriteAllBytes(path, Encoding.UTF8.GetBytes(sw.ToString()));
                }
            });
        }

        private static string ReadFile(string path)
        {
            var content = "";
            Retry(() => { content = File.ReadAllText(path); });
            return content;
        }

        /// <summary>
        /// Makes up to five attempts, 100 ms apart. The counter is checked and then decremented, so
        /// 5 gives attempts at 4, 3, 2, 1 and 0 left; after the fifth failure it is 0 and the bare
        /// throw rethrows the original exception, with no sleep after it.
        /// </summary>
        private static void Retry(Action f)
        {
            var retriesLeft = 5;
            while (retriesLeft-- > 0)
            {
                try
                {
                    f();
                    return;
                }
                catch
                {
                    if (retriesLeft == 0)
                    {
                        throw;
                    }
                }

                Thread.Sleep(100 /* ms */);
            }
        }
    }
}

/*
 * Turns the user's daemon options JSON into a config file for the Windows daemon, plus the extra
 * command-line arguments that point the daemon at that file. It makes sure the daemon listens on
 * the docker_engine_windows named pipe and moves any "group" setting into a -G argument. In the
 * Enterprise edition it also forces the data root, then writes the file.
 */
using Docker.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;

namespace Docker.Backend.Processes
{
    public class WindowsDaemonJsonRewriter
    {
        private readonly string _jsonFilePath;

        private readonly IEdition _edition;

        public WindowsDaemonJsonRewriter(IEdition edition, string jsonFilePath)
        {
            _jsonFilePath = jsonFilePath;
            _edition = edition;
        }

        /// <summary>
        /// Uses the standard Windows service daemon config file location.
        /// </summary>
        public WindowsDaemonJsonRewriter(IEdition edition) : this(edition, Paths.WindowsServiceDaemonConfigFile)
        {
        }

        public string RewriteOptions(string daemonOptions, Settings settings, string userName, bool useProtectedNamedPipe)
        {
            string pipeName = "docker_engine_windows";
            string extraArgs = "-G \"" + userName + "\"";
            // Null options are treated as an empty object; an existing hosts entry is expected to
            // be a JSON array of string values.
            daemonOptions = daemonOptions ?? "{}";
            JObject jObj = JsonConvert.DeserializeObject<JObject>(daemonOptions);

            if (jObj.TryGetValue("hosts", out var hosts))
            {
                var hostArray = hosts as JArray;
                bool found = false;
                foreach (JValue host in hostArray.Cast<JValue>())
                {
                    // Compared without regard to case, so an entry that differs only in case is
                    // not added a second time.
                    if (String.Equals(@"npipe:////./pipe/" + pipeName, host.Value<string>(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                    hostArray.Add(JToken.FromObject(@"npipe:////./pipe/" + pipeName));
            }
            else
            {
                jObj.Add("hosts", new JArray(@"npipe:////./pipe/" + pipeName));
            }

            // With the protected pipe, the caller-supplied group is kept and the file's group is
            // dropped. Otherwise the file's group wins: {"group":"admins"} yields -G "admins"
            // --config-file "<path>".
            if (jObj.TryGetValue("group", out var group))
            {
                if (!useProtectedNamedPipe)
                {
                    extraArgs = "-G \"" + group.Value<string>() + "\"";
                }

                //remove group in daemon.json, as it will be set via -G
                jObj.Remove("group");
            }

            //enforce correct versionpack path
            if (_edition.IsEnterprise())
            {
                //remove any potential data-root
                string versionPack = settings.VersionPack;

                if (jObj.ContainsKey("data-root"))
                {
                    jObj.Remove("data-root");
                }

                // Any existing data-root is replaced, so Enterprise always uses the version pack
                // data root.
                jObj.Add("data-root", Paths.VersionPackDataRoot(versionPack));
            }
        
            Directory.CreateDirectory(Path.GetDirectoryName(_jsonFilePath));
            File.WriteAllText(_jsonFilePath, jObj.ToString());

            extraArgs += " --config-file \"" + _jsonFilePath + "\"";

            return extraArgs;
        }
    }
}

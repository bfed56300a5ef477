/*
 * Collects the engine's identity traits on a worker thread by running docker commands through the
 * desktop CLI and parsing their output. GetDockerInfoAsync first parses the JSON form of the info
 * command into fixed trait keys. It then lists the image ids, inspects them all in one call, and
 * derives the distinct os/architecture pairs plus separate os and architecture lists. Every
 * command goes through Output, so a nonzero exit at any step faults the whole task with a
 * DockerException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Docker.Core;
using Newtonsoft.Json.Linq;

namespace Docker.ApiServices.Analytics
{
    /// <summary>
    /// Reads the engine's identity traits from the command line client: `docker info` for the
    /// engine, and the operating systems and architectures of the local images.
    /// </summary>
    public class DockerAnalytics : IDockerAnalytics
    {
        private readonly IDesktopDockerCli _cli;
        private readonly IEdition _edition;

        public DockerAnalytics(IDesktopDockerCli cli, IEdition edition)
        {
            _cli = cli;
            _edition = edition;
        }

        public Task<Dictionary<IdentityKey, object>> GetDockerInfoAsync()
        {
            return Task.Run(() =>
            {
                // The template asks for the whole info structure as one JSON object, and parsing
                // throws if the output is not JSON; the string, bool? and int? casts give null for
                // absent fields, so a missing field becomes a null trait value rather than an
                // error.
                var info = JObject.Parse(Output("info --format \"{{json .}}\""));
                var traits = new Dictionary<IdentityKey, object>
                {
                    { IdentityKey.Architecture, (string)info["Architecture"] },
                    { IdentityKey.Commit, (string)info.SelectToken("ContainerdCommit.ID") },
                    { IdentityKey.Edition_type, _edition.GetEdition() },
                    { IdentityKey.Graphdriver, (string)info["Driver"] },
                    { IdentityKey.Kernel, (string)info["KernelVersion"] },
                    { IdentityKey.Docker_os, (string)info["OperatingSystem"] },
                    { IdentityKey.Os_type, (string)info["OSType"] },
                    { IdentityKey.Version, (string)info["ServerVersion"] },
                    { IdentityKey.Is_experimental, (bool?)info["ExperimentalBuild"] },
                    { IdentityKey.Isolation, (string)info["Isolation"] },
                    { IdentityKey.Live_restore, (bool?)info["LiveRestoreEnabled"] },
                    { IdentityKey.Swarm_status, (string)info.SelectToken("Swarm.LocalNodeState") },
                    { IdentityKey.Containers, (int?)info["Containers"] },
                    { IdentityKey.Running_containers, (int?)info["ContainersRunning"] },
                    { IdentityKey.Images, (int?)info["Images"] },
                };

                // Ids may repeat in the listing; Distinct keeps each image to a single inspection.
                var ids = Lines(Output("images -q")).Distinct().ToArray();
                // With no images the inspect command is skipped and all three lists stay empty;
                // otherwise every id goes on one command line and each output line is one
                // os/architecture pair.
                var osArchs = ids.Length == 0 ? new string[0] : Lines(Output("image inspect --format \"{{.Os}}/{{.Architecture}}\" " + string.Join(" ", ids))).Distinct().ToArray();
                traits[IdentityKey.Images_oses_archs] = osArchs;
                // For a pair such as windows/amd64, the part before the first slash gives windows
                // here and the part after the last slash gives amd64 below; Distinct then
                // collapses repeats across images.
                traits[IdentityKey.Images_oses] = osArchs.Select(a => a.Split('/')[0]).Distinct().ToArray();
                traits[IdentityKey.Images_archs] = osArchs.Select(a => a.Split('/').Last()).Distinct().ToArray();
                return traits;
            });
        }

        /// <summary>
        /// Runs one docker command and returns its standard output; a nonzero exit throws with the
        /// combined output in the message, which aborts the enclosing Task.Run.
        /// </summary>
        private string Output(string command)
        {
            var result = _cli.Run(command);
            if (result.ExitCode != 0)
            {
                throw new DockerException($"docker {command} failed: {result.CombinedOutput}");
            }
            return result.StandardOutput;
        }

        /// <summary>
        /// Splitting on both carriage return and newline, then trimming and dropping empty lines,
        /// keeps CRLF output from producing blank entries.
        /// </summary>
        private static IEnumerable<string> Lines(string output)
        {
            return output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0);
        }
    }
}

/*
 * Runs the kubectl binary found through the dynamic paths, with a ten-second limit per call, and
 * returns its standard output. The reads run on a worker thread and return tasks, while SetContext
 * runs on the calling thread. Any nonzero exit throws a DockerException carrying the combined
 * output.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Docker.Core;

namespace Docker.ApiServices.Kubernetes
{
    /// <summary>
    /// Reads and switches the kubectl contexts by running the bundled kubectl.
    /// </summary>
    public class KubeCtl : IKubeCtl
    {
        private const int TimeoutMs = 10000;

        private readonly ICmd _cmd;
        private readonly IDynamicPaths _dynamicPaths;

        public KubeCtl(ICmd cmd, IDynamicPaths dynamicPaths)
        {
            _cmd = cmd;
            _dynamicPaths = dynamicPaths;
        }

        public bool IsAvailable()
        {
            // Checks only that the file exists at the current path, not that it runs.
            return File.Exists(_dynamicPaths.GetKubectl());
        }

        public Task<string> GetCurrentContext()
        {
            return Task.Run(() => Run("config current-context").Trim());
        }

        public Task<string[]> ListContexts()
        {
            // Splitting on both line-break characters, then trimming, keeps CRLF output from
            // leaving empty context names.
            return Task.Run(() => Run("config get-contexts -o name")
                .Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim())
                .Where(c => c.Length > 0)
                .ToArray());
        }

        public void SetContext(string context)
        {
            // The name is quoted so a context with spaces stays one argument.
            Run($"config use-context \"{context}\"");
        }

        private string Run(string args)
        {
            var result = _cmd.Run(_dynamicPaths.GetKubectl(), args, TimeoutMs);
            if (result.ExitCode != 0)
            {
                throw new DockerException($"kubectl {args} failed: {result.CombinedOutput}");
            }
            return result.StandardOutput;
        }
    }
}

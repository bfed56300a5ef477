using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Docker.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Docker.Core.WindowsDaemon
{
    public class WindowsContainersDestroyer : IWindowsContainersDestroyer
    {
        readonly string _defaultDockerRoot;
        readonly ILogger _logger = new Logger(typeof(WindowsContainersDestroyer));
        readonly string _containerdRoot;
        readonly string _buildkitdRoot;
        readonly string _managedConfigPath;
        readonly IWindowsContainersDestroyOperations _operations;

        public WindowsContainersDestroyer()
            : this(Paths.DefaultWindowsDaemonDataRoot, Paths.DefaultContainerdFolder, Paths.DefaultBuildkitdFolder,
                   Paths.WindowsServiceDaemonConfigFile, new WindowsContainersDestroyOperations())
        {
        }

        internal WindowsContainersDestroyer(string defaultDockerRoot, string containerdRoot, string buildkitdRoot,
            string managedConfigPath, IWindowsContainersDestroyOperations operations)
        {
            _defaultDockerRoot = defaultDockerRoot;
            _containerdRoot = containerdRoot;
            _buildkitdRoot = buildkitdRoot;
            _managedConfigPath = managedConfigPath;
            _operations = operations;
        }

        // Resolves the data-root the managed daemon uses: the configured data-root when the managed
        // configuration exists and names one, otherwise the engine's own default. An unreadable
        // configuration is logged and falls back to the default.
        public string GetManagedDataRoot()
        {
            try
            {
                return GetDataRoot(File.ReadAllText(_managedConfigPath));
            }
            catch (FileNotFoundException)
            {
                return _defaultDockerRoot;
            }
            catch (DirectoryNotFoundException)
            {
                return _defaultDockerRoot;
            }
            catch (Exception e)
            {
                _logger.Warning(
                    $"Failed to use managed daemon configuration; cleaning only the default data root: {e}");
                return _defaultDockerRoot;
            }
        }

        private string GetDataRoot(string daemonJSON)
        {
            // A JSON null or empty data-root means the default, while any non-string value is
            // rejected.
            if (!(JToken.Parse(daemonJSON) is JObject daemonConfiguration))
            {
                throw new JsonSerializationException("Expected daemon options to be a JSON object");
            }

            if (!daemonConfiguration.TryGetValue("data-root", out JToken dataRootToken) ||
                dataRootToken.Type == JTokenType.Null)
            {
                return _defaultDockerRoot;
            }

            if (dataRootToken.Type != JTokenType.String)
            {
                throw new JsonSerializationException("Expected data-root to be a string");
            }

            var dataRoot = dataRootToken.Value<string>();
            if (string.IsNullOrEmpty(dataRoot))
            {
                return _defaultDockerRoot;
            }

            // Validates the configured path before it can be handed to the destructive steps.
            _operations.CheckPath(dataRoot);
            return dataRoot;
        }

        // Best-effort removal of the managed Windows state, attempting every requested step; failures
        // are aggregated and reported together. The managed configuration is only removed once the
        // classic state and the containerd state both clean up, so a partial failure keeps the
        // configuration point of truth intact for a retry.
        public void Destroy(string effectiveDataRoot)
        {
            List<Exception> problems = new List<Exception>();

            foreach (string root in ClassicRoots(effectiveDataRoot))
            {
                // Plain string comparison; ClassicRoots has already made sure the default is not
                // yielded twice.
                bool isDefaultRoot = root == _defaultDockerRoot;
                bool hasData = false;
                bool detected = BestEffort(problems, "checking " + root, () =>
                {
                    // The default root is cleaned whenever it exists; a custom root only when one
                    // of the known engine folders is found inside it.
                    hasData = _operations.PathExists(root) &&
                              (isDefaultRoot ||
                               new[] { "containers", "windowsfilter", "image", "buildkit", "containerd" }
                                   .Any(name => _operations.PathExists(Path.Combine(root, name))));
                });

                // A non-default root without classic data folders is left without cleanup.
                if (detected && hasData && BestEffort(problems, "fixing permissions on " + root,
                                                      () => _operations.FixPermissions(root)))
                {
                    BestEffort(problems, "deleting classic data in " + root,
                               () => _operations.DeleteClassicArtifacts(root));
                    if (isDefaultRoot)
                    {
                        // The folder holding the managed daemon configuration is kept.
                        BestEffort(problems, "deleting data-root entries in " + root, () =>
                            _operations.DeleteDataRootEntries(root,
                                Path.GetDirectoryName(_managedConfigPath)));
                    }
                }
            }

            BestEffort(problems, "deleting " + _containerdRoot, () => _operations.DeleteContainerdRoot(_containerdRoot));
            BestEffort(problems, "deleting " + _buildkitdRoot, () => _operations.DeleteBuildkitdRoot(_buildkitdRoot));
            // Deleting the config last and only on full success keeps the configured data-root
            // available for a retry.
            if (problems.Count == 0)
            {
                BestEffort(problems, "deleting " + _managedConfigPath,
                    () => _operations.DeleteManagedConfig(_managedConfigPath));
            }

            // A single failure is thrown on its own so callers see its DockerException directly.
            if (problems.Count == 1)
            {
                throw problems[0];
            }

            if (problems.Count > 1)
            {
                throw new AggregateException("Windows containers data was only partially removed", problems);
            }
        }

        // Runs one cleanup step and converts a failure into a collected problem; returns whether the
        // step succeeded. Failures are logged with the exception type and HRESULT.
        private bool BestEffort(List<Exception> failures, string what, Action action)
        {
            try
            {
                _logger.Info(what);
                action();
                return true;
            }
            catch (Exception e)
            {
                // HResult is cast to uint so it prints as 8 hex digits, e.g. -2147024891 becomes
                // 0x80070005.
                _logger.Error($"Failed {what} ({e.GetType().FullName}, HRESULT 0x{unchecked((uint)e.HResult):X8}): {e}");
                failures.Add(new DockerException("Failed " + what + ": " + WinHCSUtils.DescribeFailure(e), e));
                return false;
            }
        }

        // Roots to clean, in order. When the effective data-root is the engine's own default, it is
        // cleaned only once, as that default root.
        private IEnumerable<string> ClassicRoots(string effectiveDataRoot)
        {
            // The effective root comes first and the default last, so the default is always
            // processed even when the two differ.
            if (!string.Equals(NormalizePath(_defaultDockerRoot), NormalizePath(effectiveDataRoot),
                               StringComparison.OrdinalIgnoreCase))
            {
                yield return effectiveDataRoot;
            }

            yield return _defaultDockerRoot;
        }

        private static string NormalizePath(string path)
        {
            // Paths are compared case-insensitively and without a trailing separator: 'C:\X' and
            // 'C:\X\' are the same root. A drive root keeps its separator.
            string full = Path.GetFullPath(path);
            string driveRoot = Path.GetPathRoot(full);
            if (string.Equals(full, driveRoot, StringComparison.OrdinalIgnoreCase))
            {
                return full;
            }

            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}

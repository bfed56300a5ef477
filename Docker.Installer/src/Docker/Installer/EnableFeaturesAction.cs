using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Logging;
using Docker.Core.UpdateDownloader;
using Docker.Installer.Analytics;

namespace Docker.Installer
{
    /// <summary>
    /// Enables the Windows optional features a backend needs, with DISM. Enabling one requires a
    /// restart, which is recorded in InstallSideEffects. Features stay enabled on undo.
    /// </summary>
    internal class EnableFeaturesAction : IStep
    {
        /// <summary>
        /// DISM's exit code for success with a restart still pending; treated as success below.
        /// </summary>
        private const int RestartRequired = 3010;

        public string[] RequiredFeatures { get; set; }
        /// <summary>The backend the features are for; empty when they serve every backend.</summary>
        public string BackendMode { get; set; } = "";
        /// <summary>Skip features this Windows does not have instead of failing.</summary>
        public bool IgnoreMissingFeatures { get; set; }

        public ILogger Log { get; set; }
        public IAnalytics Analytics { get; set; }
        public string Description { get; set; }
        public bool IsOptional { get; set; }
        public bool Enabled { get; set; } = true;
        public string BasePath { get; set; }
        public WindowsOSVersionPredicate OSCondition { get; set; }
        public UninstallInfo Info { get; set; }

        public Task DoAsync(CancellationToken cancelToken)
        {
            return Task.Run(() =>
            {
                // Features are enabled in order. A failure stops the rest, and earlier ones stay
                // enabled since undo does nothing.
                foreach (var feature in RequiredFeatures)
                {
                    // Checked between features only; a running DISM call is waited out.
                    cancelToken.ThrowIfCancellationRequested();
                    // True means enabled, null means this Windows lacks the feature, and false
                    // means present but off, so it is enabled below.
                    var state = WindowsFeaturePreRequisite.IsEnabled(feature);
                    if (state == true)
                    {
                        continue;
                    }
                    if (state == null)
                    {
                        if (IgnoreMissingFeatures)
                        {
                            Log?.Warning($"Windows feature {feature} is not available, skipping it");
                            continue;
                        }
                        throw new InvalidOperationException($"Windows feature {feature} is not available");
                    }
                    Enable(feature);
                }
            }, cancelToken);
        }

        public Task UndoAsync()
        {
            return Task.CompletedTask;
        }

        private void Enable(string feature)
        {
            Log?.Info($"Enabling Windows feature {feature}");
            var startInfo = new ProcessStartInfo
            {
                FileName = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\dism.exe"),
                Arguments = $"/Online /Enable-Feature /FeatureName:{feature} /All /NoRestart /Quiet",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                if (process.ExitCode != 0 && process.ExitCode != RestartRequired)
                {
                    throw new Exception($"Enabling Windows feature {feature} failed with exit code {process.ExitCode}");
                }
            }
            // Reached only after DISM returned 0 or 3010, and set for either, since enabling a
            // feature requires a restart.
            InstallSideEffects.MustRestart = true;
        }
    }
}

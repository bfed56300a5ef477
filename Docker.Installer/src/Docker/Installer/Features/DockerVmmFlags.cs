using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using Docker.Core.Logging;
using Newtonsoft.Json.Linq;

namespace Docker.Installer.Features
{
    /// <summary>
    /// Whether the install type dialog offers the Docker VMM backend, and whether it is the
    /// preselected one.
    /// </summary>
    public class DockerVmmFlags
    {
        public static readonly DockerVmmFlags Off = new DockerVmmFlags(false, false);
        public static readonly DockerVmmFlags Offered = new DockerVmmFlags(true, false);

        public DockerVmmFlags(bool available, bool byDefault)
        {
            Available = available;
            ByDefault = byDefault;
        }

        public bool Available { get; }
        public bool ByDefault { get; }
    }

    /// <summary>
    /// Asks the feature flag service for the Docker VMM flags of this installation. The service
    /// address is a placeholder, as is the telemetry one in AnalyticsApi.
    /// </summary>
    internal static class DockerVmmFeatureFlags
    {
        private const string FlagsUrl = "https://flags.example/v1/flags";
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Fail-soft: when the service cannot be reached or answers nonsense, Arm64 gets Off
        /// (Docker VMM does not run there) and other machines get Offered.
        /// </summary>
        public static DockerVmmFlags Fetch(ILogger log, string trackingId, string producer)
        {
            try
            {
                using (var client = new HttpClient { Timeout = Timeout })
                {
                    var url = $"{FlagsUrl}?instance={Uri.EscapeDataString(trackingId)}&producer={Uri.EscapeDataString(producer)}";
                    var flags = JObject.Parse(client.GetStringAsync(url).Result);
                    var result = new DockerVmmFlags(flags.Value<bool>("dockerVmmAvailable"), flags.Value<bool>("dockerVmmByDefault"));
                    log.Info($"Docker VMM flags: available={result.Available}, default={result.ByDefault}");
                    return result;
                }
            }
            catch (Exception ex)
            {
                log.Info("Could not fetch the Docker VMM flags: " + ex.Message);
                return RuntimeInformation.OSArchitecture == Architecture.Arm64 ? DockerVmmFlags.Off : DockerVmmFlags.Offered;
            }
        }
    }

    /// <summary>
    /// Probes the Windows Hypervisor Platform API (WinHvPlatform.dll), which Docker VMM needs.
    /// </summary>
    internal static class WindowsHypervisorPlatform
    {
        private const int WHvCapabilityCodeHypervisorPresent = 0;

        public static WhpAvailability Query()
        {
            try
            {
                var hr = WHvGetCapability(WHvCapabilityCodeHypervisorPresent, out var present, sizeof(int), out _);
                if (hr < 0)
                {
                    return WhpAvailability.Unknown;
                }
                return present != 0 ? WhpAvailability.Available : WhpAvailability.NoHypervisor;
            }
            catch (DllNotFoundException)
            {
                return WhpAvailability.ApiUnavailable;
            }
            catch (EntryPointNotFoundException)
            {
                return WhpAvailability.ApiUnavailable;
            }
            catch (Exception)
            {
                return WhpAvailability.Unknown;
            }
        }

        [DllImport("WinHvPlatform.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int WHvGetCapability(int capabilityCode, out int capabilityBuffer, uint capabilityBufferSizeInBytes, out uint writtenSizeInBytes);
    }
}

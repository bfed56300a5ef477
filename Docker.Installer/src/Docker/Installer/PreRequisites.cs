using System;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.UpdateDownloader;

namespace Docker.Installer
{
    /// <summary>
    /// Met when the Windows service exists and is not disabled.
    /// </summary>
    internal class ServicePreRequisite : IPrerequisite
    {
        public string ServiceName { get; set; }
        public string ErrorMessage { get; set; }
        public int ExitCode { get; set; }

        public Task<bool> IsFullFilledAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var services = ServiceController.GetServices();
            try
            {
                var service = services.FirstOrDefault(s => string.Equals(s.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase));
                return Task.FromResult(service != null && service.StartType != ServiceStartMode.Disabled);
            }
            finally
            {
                foreach (var s in services) s.Dispose();
            }
        }
    }

    /// <summary>
    /// Met when every required Windows optional feature is enabled.
    /// </summary>
    internal class WindowsFeaturePreRequisite : IPrerequisite
    {
        public string[] RequiredFeatures { get; set; }
        public string ErrorMessage { get; set; }
        public int ExitCode { get; set; }

        public Task<bool> IsFullFilledAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() => RequiredFeatures.All(f => IsEnabled(f) == true), cancellationToken);
        }

        /// <summary>
        /// The state of a Windows optional feature from WMI: true when enabled, false when present
        /// but not enabled, null when this Windows has no such feature.
        /// </summary>
        internal static bool? IsEnabled(string feature)
        {
            using (var searcher = new ManagementObjectSearcher(
                       "SELECT InstallState FROM Win32_OptionalFeature WHERE Name = '" + feature.Replace("'", "''") + "'"))
            using (var results = searcher.Get())
            {
                var item = results.Cast<ManagementBaseObject>().FirstOrDefault();
                // An InstallState of 1 means enabled.
                return item == null ? (bool?)null : Convert.ToInt32(item["InstallState"]) == 1;
            }
        }
    }
}

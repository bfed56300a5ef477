using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Docker.Core.Di;
using Docker.Core.Features;
using Docker.Core.Licensing;

namespace Docker.Core.GoBackend
{
    /// <summary>
    /// Client of the Go backend's HTTP API on its named pipe.
    /// </summary>
    [ImplementedBy(typeof(GoBackendClient))]
    public interface IGoBackendClient
    {
        /// <summary>Null when the licence could not be refreshed.</summary>
        Task<License> RefreshLicense();

        void UpdateSynchronizedDirectories();

        /// <summary>Null when the flags could not be read.</summary>
        Task<Dictionary<string, ExperimentalFeature>> GetFeatures();

        Task<Dictionary<string, Feature>> GetFeaturesAsync();

        void NewLoginInfo(DockerHubInfo info);

        /// <summary>The daemon.json text kept for the engine.</summary>
        Task<string> GetDaemonConfigAsync(ContainerEngineMode mode);

        Task SaveDaemonConfigAsync(ContainerEngineMode mode, string json);

        /// <summary>Unknown removes the configuration of every engine.</summary>
        Task DeleteDaemonConfigAsync(ContainerEngineMode mode);

        /// <summary>Sends a survey answer; throws when the backend refuses it.</summary>
        void NpsSubmit(int score, string message);

        /// <summary>Tells that the survey was dismissed; throws when the backend refuses it.</summary>
        void NpsDismiss();

        /// <summary>Asks the backend to quit, giving the error that ends the app.</summary>
        void Sigterm(Exception reason);
    }
}

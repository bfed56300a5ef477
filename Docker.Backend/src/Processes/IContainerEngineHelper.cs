using Docker.Core.Di;

namespace Docker.Backend.Processes
{
    [ImplementedBy(typeof(ContainerEngineHelper))]
    public interface IContainerEngineHelper
    {
        /// <summary>Whether this Windows can run Linux containers beside Windows ones.</summary>
        bool CanUseLCOW();

        /// <summary>Whether this Windows forwards localhost to published container ports itself.</summary>
        bool HasNativePortForwarder();

        /// <summary>Kills a Windows daemon left running by an earlier start.</summary>
        void ForceKillLingeringDaemon(string commonAppData);
    }
}

using Docker.ApiServices.StateMachines;

namespace Docker.Engines
{
    /// <summary>
    /// The Linux containers engine in a Hyper-V VM.
    /// </summary>
    public interface ILinuxHyperVEngine : IContainerEngine
    {
    }
}

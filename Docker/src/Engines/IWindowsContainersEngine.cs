using Docker.ApiServices.StateMachines;

namespace Docker.Engines
{
    /// <summary>
    /// The Windows containers engine, run by the backend service.
    /// </summary>
    public interface IWindowsContainersEngine : IContainerEngine
    {
    }
}

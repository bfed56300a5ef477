using System.Net.Http;

namespace Docker.ApiServices.Services
{
    /// <summary>
    /// Information about the state that Docker is in.
    /// </summary>
    public class DockerState
    {
        /// <summary>
        /// A string representation of docker's state.
        /// </summary>
        public string State { get; set; }
        /// <summary>
        /// A string representation of the container mode the docker daemon is in.
        /// </summary>
        public string Mode { get; set; }
    }
}

/*
 * Plain result holder: four public fields reporting hypervisor presence and a service's state and
 * error.
 */
namespace Docker.Core.BackendAPI
{
    public class CheckVirtualizationResult
    {
        public bool HypervisorPresent;
        public bool VmmsServiceAlreadyRunning;
        public bool VmmsServiceAvailable;
        public string VmmsServiceError;
    }

}

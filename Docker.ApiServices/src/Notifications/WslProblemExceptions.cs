/*
 * Seven serializable exception types, each deriving from NoBugsnagException and naming one WSL or
 * hypervisor failure. None carries data beyond a fixed message passed to the base constructor, so
 * code that catches them tells the failures apart by type, not by message text.
 */
using System;
using Docker.Core;

namespace Docker.ApiServices.Notifications
{
    [Serializable]
    public class WslDataDistroDriveMissingException : NoBugsnagException
    {
        /// <summary>
        /// Takes no arguments, so no inner exception or detail from the failing step travels with
        /// it; the same holds for every constructor here.
        /// </summary>
        public WslDataDistroDriveMissingException()
            : base("WSL data distro drive is missing")
        {
        }
    }

    [Serializable]
    public class WslKernelVersionTooLowException : NoBugsnagException
    {
        public WslKernelVersionTooLowException()
            : base("WSL kernel too low")
        {
        }
    }

    [Serializable]
    public class WslNotResponsiveException : NoBugsnagException
    {
        public WslNotResponsiveException()
            : base("WSL is not responsive")
        {
        }
    }

    [Serializable]
    public class WslUnexpectedErrorException : NoBugsnagException
    {
        public WslUnexpectedErrorException()
            : base("WSL unexpected error")
        {
        }
    }

    [Serializable]
    public class WslPreparingDirectoryException : NoBugsnagException
    {
        public WslPreparingDirectoryException()
            : base("WSL preparing directory error")
        {
        }
    }

    [Serializable]
    public class WslIntegrationTimeoutException : NoBugsnagException
    {
        public WslIntegrationTimeoutException()
            : base("timeout waiting for WSL integration")
        {
        }
    }

    [Serializable]
    public class HypervisorNotPresentException : NoBugsnagException
    {
        /// <summary>
        /// Unlike the others, this message does not mention WSL.
        /// </summary>
        public HypervisorNotPresentException()
            : base("Hypervisor not present")
        {
        }
    }
}

using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Docker.Installer.Service
{
    /// <summary>
    /// A handle on the Windows service control manager, to create, configure, start, stop and
    /// delete services. Needs administrator rights.
    /// </summary>
    internal sealed class Manager : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private IntPtr _scm;

        public Manager()
        {
            _scm = OpenSCManager(null, null, ScManagerAllAccess);
            if (_scm == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot open the service control manager");
            }
        }

        /// <summary>True when the service exists and is not stopped.</summary>
        public bool IsServiceActive(string name)
        {
            using (var service = Find(name))
            {
                return service != null && service.Status != ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>
        /// Creates the service, or rewrites the configuration of an existing one. startMode is
        /// "auto", "demand" or "disabled"; the account "LocalSystem" runs it as the system.
        /// </summary>
        public void CreateOrUpdate(string name, string displayName, string binaryPath, string startMode, string account, string description)
        {
            var startType = StartType(startMode);
            var commandLine = "\"" + binaryPath + "\"";
            var user = account == "LocalSystem" ? null : account;
            var service = OpenService(_scm, name, ServiceAllAccess);
            if (service == IntPtr.Zero)
            {
                service = CreateService(_scm, name, displayName, ServiceAllAccess, ServiceWin32OwnProcess, startType,
                    ServiceErrorNormal, commandLine, null, IntPtr.Zero, null, user, null);
                if (service == IntPtr.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot create service " + name);
                }
            }
            else if (!ChangeServiceConfig(service, ServiceNoChange, startType, ServiceNoChange, commandLine, null,
                         IntPtr.Zero, null, user ?? "LocalSystem", null, displayName))
            {
                var error = Marshal.GetLastWin32Error();
                CloseServiceHandle(service);
                throw new Win32Exception(error, "Cannot configure service " + name);
            }
            try
            {
                var info = new ServiceDescription { lpDescription = description };
                ChangeServiceConfig2(service, ServiceConfigDescription, ref info);
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }

        public void Start(string name)
        {
            using (var service = Find(name))
            {
                if (service != null && service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, Timeout);
                }
            }
        }

        public void Stop(string name)
        {
            using (var service = Find(name))
            {
                if (service != null && service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, Timeout);
                }
            }
        }

        /// <summary>Marks the service for deletion; a missing service is not an error.</summary>
        public void Delete(string name)
        {
            var service = OpenService(_scm, name, Delete_);
            if (service == IntPtr.Zero)
            {
                return;
            }
            try
            {
                if (!DeleteService(service))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot delete service " + name);
                }
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }

        public void Dispose()
        {
            if (_scm != IntPtr.Zero)
            {
                CloseServiceHandle(_scm);
                _scm = IntPtr.Zero;
            }
        }

        private static ServiceController Find(string name)
        {
            var services = ServiceController.GetServices();
            var found = services.FirstOrDefault(s => string.Equals(s.ServiceName, name, StringComparison.OrdinalIgnoreCase));
            foreach (var other in services.Where(s => s != found))
            {
                other.Dispose();
            }
            return found;
        }

        private static uint StartType(string startMode)
        {
            switch (startMode)
            {
                case "auto": return 2;
                case "demand": return 3;
                case "disabled": return 4;
                default: throw new ArgumentException("Unknown service start mode " + startMode);
            }
        }

        #region Win32

        private const uint ScManagerAllAccess = 0xF003F;
        private const uint ServiceAllAccess = 0xF01FF;
        private const uint Delete_ = 0x10000;
        private const uint ServiceWin32OwnProcess = 0x10;
        private const uint ServiceErrorNormal = 1;
        private const uint ServiceNoChange = 0xFFFFFFFF;
        private const uint ServiceConfigDescription = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ServiceDescription
        {
            public string lpDescription;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint access);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern IntPtr OpenService(IntPtr scm, string serviceName, uint access);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern IntPtr CreateService(IntPtr scm, string serviceName, string displayName, uint access,
            uint serviceType, uint startType, uint errorControl, string binaryPathName, string loadOrderGroup,
            IntPtr tagId, string dependencies, string serviceStartName, string password);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool ChangeServiceConfig(IntPtr service, uint serviceType, uint startType, uint errorControl,
            string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName,
            string password, string displayName);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref ServiceDescription info);

        [DllImport("advapi32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        #endregion
    }
}

// Host stand-in for the Microsoft.Windows.ComputeVirtualization library (the host compute service
// API), written from the callers. This machine runs no host compute service: it has no compute
// systems, so opening one fails, and destroying a container layer removes the layer's folder.
using System;
using System.IO;

namespace Microsoft.Windows.ComputeVirtualization
{
    /// <summary>A compute system event: its type, the context given at registration, a status and JSON data.</summary>
    public delegate void NotificationCallback(uint notificationType, IntPtr context, int notificationStatus, string notificationData);

    public interface IHcs
    {
        /// <summary>The compute systems matching a JSON query ("{}" for all), as a JSON array.</summary>
        void EnumerateComputeSystems(string query, out string computeSystems);

        void OpenComputeSystem(string id, out IntPtr computeSystem);

        /// <summary>True when the termination goes on in the background and ends with an exit notification.</summary>
        bool TerminateComputeSystem(IntPtr computeSystem, string options);

        void CloseComputeSystem(IntPtr computeSystem);

        void RegisterComputeSystemCallback(IntPtr computeSystem, NotificationCallback callback, IntPtr context, out IntPtr callbackHandle);

        void UnregisterComputeSystemCallback(IntPtr callbackHandle);
    }

    public static class HcsFactory
    {
        public static IHcs GetHcs()
        {
            return new HostWithoutComputeService();
        }

        private class HostWithoutComputeService : IHcs
        {
            public void EnumerateComputeSystems(string query, out string computeSystems)
            {
                computeSystems = "[]";
            }

            public void OpenComputeSystem(string id, out IntPtr computeSystem)
            {
                throw new InvalidOperationException($"No compute system '{id}': this host runs no host compute service");
            }

            public bool TerminateComputeSystem(IntPtr computeSystem, string options)
            {
                throw NoComputeSystem();
            }

            public void CloseComputeSystem(IntPtr computeSystem)
            {
                throw NoComputeSystem();
            }

            public void RegisterComputeSystemCallback(IntPtr computeSystem, NotificationCallback callback, IntPtr context, out IntPtr callbackHandle)
            {
                throw NoComputeSystem();
            }

            public void UnregisterComputeSystemCallback(IntPtr callbackHandle)
            {
                throw NoComputeSystem();
            }

            private static InvalidOperationException NoComputeSystem()
            {
                return new InvalidOperationException("Invalid compute system handle: this host runs no host compute service");
            }
        }
    }

    public static class ContainerStorage
    {
        /// <summary>Removes a container layer with all its files; a missing layer is left as it is.</summary>
        public static void DestroyLayer(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
    }
}

using System.Collections.Concurrent;

namespace Docker.ApiServices.Kubernetes
{
    /// <summary>
    /// The cluster status by its code. There is one instance per code, so statuses compare with ==;
    /// a null code reads as stopped.
    /// </summary>
    public sealed class KubernetesStatus
    {
        private static readonly ConcurrentDictionary<string, KubernetesStatus> Known = new ConcurrentDictionary<string, KubernetesStatus>();

        public static readonly KubernetesStatus Stopped = ByCode("stopped");
        public static readonly KubernetesStatus Starting = ByCode("starting");
        public static readonly KubernetesStatus Running = ByCode("running");
        public static readonly KubernetesStatus Stopping = ByCode("stopping");
        public static readonly KubernetesStatus Failed = ByCode("failed");

        private KubernetesStatus(string code)
        {
            Code = code;
        }

        public string Code { get; }

        public static KubernetesStatus ByCode(string code)
        {
            return code == null ? Stopped : Known.GetOrAdd(code, c => new KubernetesStatus(c));
        }

        public override string ToString() => Code;
    }

    /// <summary>
    /// The status pushed to the application when the cluster changes.
    /// </summary>
    public class KubernetesStateNotification
    {
        public string State { get; set; }
        public bool Enabled { get; set; }
    }

    public class KubernetesSettings
    {
        public bool Enabled { get; set; }
        public bool ShowSystemContainers { get; set; }
        public bool StackOrchestrator { get; set; }
    }

    public class KubernetesSettingsLocks
    {
        public bool Enabled { get; set; }
        public bool ShowSystemContainers { get; set; }
        public bool StackOrchestrator { get; set; }
    }
}

/*
 * Asks the user whether the kubectl file at the given path may be deleted.
 */
namespace Docker.ApiServices.Kubernetes
{
    public interface IKubectlLockedNotifier
    {
        void AskUserPermissionToDeleteKubectl(string kubectlFilepath);
    }
}

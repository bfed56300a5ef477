/*
 * Compares the three Kubernetes settings with the proposed values and files the result under the
 * "Kubernetes" group. Each Compare call gets the shared lockedChanges list and the field name. The
 * non-short-circuit |= runs all three comparisons even after one has reported a change.
 */
using System.Collections.Generic;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class KubernetesSettingsValidator : IKubernetesSettingsValidator
    {
        public ValidationResult Validate(Resources.LockKubernetesSettingsResource currentSettings, Resources.KubernetesSettingsResource newSettings)
        {
            var lockedChanges = new List<string>();
            var areChanged = currentSettings.Enabled.Compare(newSettings.Enabled, lockedChanges, nameof(Resources.LockKubernetesSettingsResource.Enabled));
            areChanged |= currentSettings.ShowSystemContainers.Compare(newSettings.ShowSystemContainers, lockedChanges, nameof(Resources.LockKubernetesSettingsResource.ShowSystemContainers));
            areChanged |= currentSettings.StackOrchestrator.Compare(newSettings.StackOrchestrator, lockedChanges, nameof(Resources.LockKubernetesSettingsResource.StackOrchestrator));

            return new ValidationResult(nameof(SettingsValidationResult.Kubernetes), areChanged, lockedChanges);
        }
    }
}

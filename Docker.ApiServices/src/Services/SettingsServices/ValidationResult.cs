/*
 * Holds the outcome of checking one settings group: whether anything changed and which locked
 * fields a change would touch. A result succeeds only when no locked field was touched.
 * GetLockedChanges prefixes each field name with its group, so group "Proxy" and field "Http" give
 * "Proxy/Http". SettingsValidationResult bundles nine such results, one per group, and can be
 * enumerated in a fixed order. WslIntegrationSettingsChanged is a plain holder for distro names
 * and the default-distro integration flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class WslIntegrationSettingsChanged
    {
        public string[] Distros { get; set; }
        public bool EnableIntegrationWithDefaultWslDistro { get; set; }
    }
    
    public class ValidationResult
    {
        public ValidationResult(string group, bool hasChanges, IEnumerable<string> lockedChanges)
            : this(group)
        {
            // A null or empty list means success, and a single locked field is enough for failure.
            IsSuccess = lockedChanges?.Any() != true;
            HasChanges = hasChanges;
            LockedChanges = lockedChanges;
        }

        /// <summary>
        /// Takes the names of the changed fields; none or null means no change.
        /// </summary>
        public ValidationResult(string group, IEnumerable<string> changes, bool isSuccess)
            : this(group)
        {
            // Success is taken as given here. LockedChanges stays null, so GetLockedChanges
            // returns an empty sequence for results built this way.
            IsSuccess = isSuccess;
            HasChanges = changes?.Any() == true;
        }

        public ValidationResult(string group)
        {
            Group = group;
        }

        public string Group { get; set; }
        public bool IsSuccess { get; set; }
        public bool HasChanges { get; set; }
        public IEnumerable<string> LockedChanges { get; set; }

        public IEnumerable<string> GetLockedChanges()
        {
            // The result is never null: a null LockedChanges gives an empty array.
            return LockedChanges?.Select(x => Group + "/" + x) ?? Array.Empty<string>();
        }
    }

    public class SettingsValidationResult : IEnumerable<ValidationResult>
    {
        private readonly IEnumerable<ValidationResult> _all;

        public SettingsValidationResult(ValidationResult cli, ValidationResult desktop, ValidationResult daemon, ValidationResult fileSharing, ValidationResult kubernetes, ValidationResult proxy, ValidationResult resources, ValidationResult networks, ValidationResult wslIntegration)
        {
            Cli = cli;
            Desktop = desktop;
            Daemon = daemon;
            FileSharing = fileSharing;
            Kubernetes = kubernetes;
            Proxy = proxy;
            Resources = resources;
            Networks = networks;
            WslIntegration = wslIntegration;
            // Enumeration yields the results in this fixed order, Cli first and WslIntegration
            // last. A null result passed to the constructor is enumerated as null.
            _all = new[] {Cli, Desktop, Daemon, FileSharing, Kubernetes, Proxy, Resources, Networks, WslIntegration};
        }

        public ValidationResult Cli { get; }
        public ValidationResult Desktop { get; }
        public ValidationResult Daemon { get; }
        public ValidationResult FileSharing { get; }
        public ValidationResult Kubernetes { get; }
        public ValidationResult Proxy { get; }
        public ValidationResult Resources { get; }
        public ValidationResult Networks { get; }
        
        public ValidationResult WslIntegration { get; }

        public IEnumerator<ValidationResult> GetEnumerator()
        {
            return _all.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _all.GetEnumerator();
        }
    }
}

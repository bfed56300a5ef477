/*
 * Reads and writes the list of host directories shared with the VM, and whether each one is
 * cached. Get joins the stored shared-directory list with the synchronized-directory list to mark
 * each entry as cached, and attaches the enterprise lock flag. Validate compares that current view
 * with a proposed list through the injected validator. Set canonicalizes, deduplicates and sorts
 * the proposed paths and stores both lists in one save. When the Mutagen experimental feature is
 * on, Set then asks the Go backend to update its synchronized directories.
 */
using System.Linq;
using Docker.Core;
using Docker.Core.Features;
using Docker.Core.GoBackend;
using Docker.ApiServices.Services.Resources;

namespace Docker.ApiServices.Services.SettingsServices
{
    public class FileSharingRepository : IFileSharingRepository
    {
        private readonly ISettingsLoader _settingsLoader;
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
        private readonly IExperimentalFeatures _experimentalFeatures;
        private readonly IFileSharingValidator _validator;
        private readonly IGoBackendClient _goBackendClient;

        public FileSharingRepository(ISettingsLoader settingsLoader, IEnterpriseConfigurationFileLoader configurationFileLoader, IExperimentalFeatures experimentalFeatures, IFileSharingValidator validator, IGoBackendClient goBackendClient)
        {
            _settingsLoader = settingsLoader;
            _enterpriseConfigurationFileLoader = configurationFileLoader;
            _experimentalFeatures = experimentalFeatures;
            _validator = validator;
            _goBackendClient = goBackendClient;
        }

        public ValidationResult Validate(FileSharingResource[] settings)
        {
            return _validator.Validate(Get(), settings);
        }

        public LockSetting<LockFileSharingSettingsResource[]> Get()
        {
            // A missing enterprise file, file-sharing section or lock entry leaves isLocked null,
            // and the null is read as unlocked when the result is built.
            var isLocked = _enterpriseConfigurationFileLoader?.Get()?.FilesharingDirectories?.IsLocked;
            var settings = _settingsLoader.Get();

            var resources = settings.FilesharingDirectories
                .Select(d =>new LockFileSharingSettingsResource
                {
                    Path = d,
                    Cached = settings.SynchronizedDirectories?.Contains(d) ?? false
                })
                .ToArray();

            return new LockSetting<LockFileSharingSettingsResource[]>(resources, isLocked ?? false);
        }

        public void Set(FileSharingResource[] settings)
        {
            // Paths are canonicalized before they go into the sets, so two spellings that
            // canonicalize to one path are stored once.
            var synchronizedDirectoriesSet = new System.Collections.Generic.HashSet<string>();
            var sharedDirectoriesSet = new System.Collections.Generic.HashSet<string>();
            settings.ToList().ForEach(
                r =>
                {
                    var path = CanonicalizePath.Ensure(r.Path);
                    sharedDirectoriesSet.Add(path);
                    if (r.Cached)
                    {
                        // A cached path is always added to the shared set as well, so the
                        // synchronized list is always a subset of the shared list.
                        synchronizedDirectoriesSet.Add(path);
                    }
                }
                );
            var sharedDirectories = sharedDirectoriesSet.ToList();
            // Sorting with the default string comparer makes the stored order independent of the
            // input order: inputs "b", "a" are saved as "a", "b".
            sharedDirectories.Sort();
            var synchronizedDirectories = synchronizedDirectoriesSet.ToList();
            synchronizedDirectories.Sort();
            _settingsLoader.SaveChanges(a =>
            {
                a.FilesharingDirectories = sharedDirectories;
                a.SynchronizedDirectories = synchronizedDirectories;
            });

            // The Go backend is notified only after both lists have been saved, and only when the
            // Mutagen experiment is enabled.
            if (_experimentalFeatures.MutagenFeature())
            {
                _goBackendClient.UpdateSynchronizedDirectories(); 
            }
        }
    }
}

/*
 * Refreshes the stored license from the Go backend, but only for non-enterprise editions with the
 * "digital" experimental feature enabled.
 */
using Docker.Core;
using Docker.Core.Features;
using Docker.Core.GoBackend;
using Docker.Core.Licensing;
using System;
using System.Threading.Tasks;

namespace Docker.ApiServices.Licensing
{
    public class DigitalLicenseStore : ILicenseRefresher
    {
        private readonly IGoBackendClient _goBackendClient;
        private readonly IExperimentalFeatures _experimentalFeatures;
        private readonly IEdition _edition;
        private readonly ILicenseStore _licenseStore;

        public DigitalLicenseStore(
            IGoBackendClient goBackendClient,
            IExperimentalFeatures experimentalFeatures,
            IEdition edition,
            ILicenseStore licenseStore)
        {
            _goBackendClient = goBackendClient;
            _experimentalFeatures = experimentalFeatures;
            _edition = edition;
            _licenseStore = licenseStore;
        }

        /// <summary>
        /// An enterprise edition or a disabled feature returns without calling the backend. A null
        /// license from the backend keeps the current one, so only a non-null result replaces
        /// ILicenseStore.License.
        /// </summary>
        public async Task RefreshLicense()
        {
            if (_edition.IsEnterprise())
            {
                return;
            }

            var isDigitalEnabled = _experimentalFeatures.IsEnabled("digital");
            if (!isDigitalEnabled)
            {
                return;
            }

            License newLicense = await _goBackendClient.RefreshLicense();
            if (newLicense != null)
            {
                _licenseStore.License = newLicense;
            }
        }
    }
}

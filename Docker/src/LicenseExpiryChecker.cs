using System;
using System.Threading;
using Docker.ApiServices.Licensing;
using Docker.Core.Licensing;

namespace Docker
{
    /// <summary>
    /// Checks the licence in use every hour while the program runs: a licence file that no longer
    /// passes the check is reported invalid (and the checks end), an expired licence is reported
    /// once.
    /// </summary>
    public class LicenseExpiryChecker
    {
        private static readonly TimeSpan Period = TimeSpan.FromHours(1);

        private readonly ILicenseStore _licenseStore;
        private readonly ILicenseFileLoader _licenseFileLoader;
        private readonly ILicenseErrorHandler _errorHandler;
        private Timer _timer;
        private bool _expiryReported;

        public LicenseExpiryChecker(ILicenseStore licenseStore, ILicenseFileLoader licenseFileLoader, ILicenseErrorHandler errorHandler)
        {
            _licenseStore = licenseStore;
            _licenseFileLoader = licenseFileLoader;
            _errorHandler = errorHandler;
        }

        /// <summary>
        /// The first check runs at once.
        /// </summary>
        public void Start()
        {
            _timer = new Timer(_ => Check(), null, TimeSpan.Zero, Period);
        }

        internal void Check()
        {
            var license = _licenseStore.License;
            if (license == null)
            {
                return;
            }

            if (license.Path != null && _licenseFileLoader.Load(license.Path, out var error) == null)
            {
                _timer?.Dispose();
                _errorHandler.OnInvalid(license.Path, error);
                return;
            }

            if (license.IsExpired && !_expiryReported)
            {
                _expiryReported = true;
                _errorHandler.OnExpired(license);
            }
        }
    }
}

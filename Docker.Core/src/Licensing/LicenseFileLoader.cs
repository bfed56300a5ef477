using System;
using System.IO;

namespace Docker.Core.Licensing
{
    /// <summary>
    /// Loads a licence file through the licence checker, so only a file the checker accepts gives
    /// a licence.
    /// </summary>
    public class LicenseFileLoader : ILicenseFileLoader
    {
        private readonly IEnterprise _enterprise;

        public LicenseFileLoader(IEnterprise enterprise)
        {
            _enterprise = enterprise;
        }

        public License Load(string filename, out string errorMessage)
        {
            if (!File.Exists(filename))
            {
                errorMessage = $"License file {filename} not found";
                return null;
            }

            LicenseCheckResult result;
            try
            {
                result = _enterprise.CheckLicense(filename);
            }
            catch (Exception e)
            {
                errorMessage = $"Unable to check license file {filename}: {e.Message}";
                return null;
            }

            if (!result.Success)
            {
                errorMessage = result.Error;
                return null;
            }

            if (result.License == null)
            {
                errorMessage = $"No license found in {filename}";
                return null;
            }

            errorMessage = null;
            result.License.Path = filename;
            return result.License;
        }
    }
}

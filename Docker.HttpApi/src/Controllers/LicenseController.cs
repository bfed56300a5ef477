/*
 * Reports when the current license expires as a formatted string, or null when no license is
 * loaded.
 */
using Docker.Core.Licensing;
using System.Web.Http;
using Newtonsoft.Json;

namespace Docker.HttpApi.Controllers
{
    public class LicenseController : ApiController
    {
        private readonly ILicenseProvider _licenseProvider;

        public LicenseController(ILicenseProvider licenseProvider)
        {
            _licenseProvider = licenseProvider;
        }

        [HttpGet]
        [Route("license/details")]
        public LicenseDetailsResponse GetLicenseDetails()
        {
            return new LicenseDetailsResponse
            {
                Expiration = _licenseProvider.License?.Expiration.ToString(@"yyyy-MM-ddTHH\:mm\:ssZ")
            };
        }
    }

    public class LicenseDetailsResponse
    {
        [JsonProperty("expiration")]
        public string Expiration;
    }
}

/*
 * Callbacks for an expired license, and for a license file that failed with an error message.
 */
using Docker.Core.Licensing;

namespace Docker.ApiServices.Licensing
{
    public interface ILicenseErrorHandler
    {
        void OnExpired(License license);
        void OnInvalid(string licensePath, string errorMessage);
    }
}

/*
 * Loads a license from a file and reports any problem through the out error message.
 */
using Docker.ApiServices.Registries;
using Docker.Core;
using Docker.Core.Di;
using Docker.Core.Licensing;

namespace Docker.ApiServices.Licensing
{
    [ImplementedBy(typeof(LicenseFileLoader))]
    public interface ILicenseFileLoader
    {
        License Load(string filename, out string errorMessage);
    }
}

/*
 * Declares license loading from a file, with failure text returned through an out parameter.
 */
using Docker.Core.Di;

namespace Docker.Core.Licensing
{
    [ImplementedBy(typeof(LicenseFileLoader))]
    public interface ILicenseFileLoader
    {
        License Load(string filename, out string errorMessage);
    }
}

/*
 * Declares one asynchronous license refresh, with ImplementedBy naming DigitalLicenseStore.
 */
using Docker.Core.Di;
using System.Threading.Tasks;

namespace Docker.Core.Licensing
{
    [ImplementedBy(typeof(DigitalLicenseStore))]
    public interface ILicenseRefresher
    {
        Task RefreshLicense();
    }
}

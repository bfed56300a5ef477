/*
 * Declares the license refresh contract, bound by default to DigitalLicenseStore.
 */
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.ApiServices.Licensing
{
    [ImplementedBy(typeof(DigitalLicenseStore))]
    public interface ILicenseRefresher
    {
        Task RefreshLicense();
    }
}

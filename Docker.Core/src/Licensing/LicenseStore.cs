/*
 * Holds one settable License and serves as both its provider and its store.
 */
namespace Docker.Core.Licensing
{
    public class LicenseStore : ILicenseProvider, ILicenseStore
    {
        public License License { get; set; }
    }
}

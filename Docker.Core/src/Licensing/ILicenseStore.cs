using Docker.Core.Di;

namespace Docker.Core.Licensing
{
    /// <summary>
    /// Holds the licence in use; the same instance serves ILicenseProvider.
    /// </summary>
    [ImplementedBy(typeof(LicenseStore))]
    public interface ILicenseStore
    {
        License License { get; set; }
    }
}

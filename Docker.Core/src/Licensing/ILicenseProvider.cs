using Docker.Core.Di;

namespace Docker.Core.Licensing
{
    /// <summary>
    /// Read side of the licence store.
    /// </summary>
    [ImplementedBy(typeof(LicenseStore))]
    public interface ILicenseProvider
    {
        License License { get; }
    }
}

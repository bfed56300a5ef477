/*
 * Contract for enterprise license checks; the attribute names Enterprise as its implementation.
 */
using System;
using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(Enterprise))]
    public interface IEnterprise
    {
        bool IsActivated { get; }
        DateTimeOffset LicenseExpiration { get; }
        LicenseCheckResult CheckLicense(string filename);
    }
}

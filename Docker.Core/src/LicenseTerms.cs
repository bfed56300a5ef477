/*
 * Holds one shared read-only integer, 2, read through the class itself.
 */
namespace Docker.Core
{
    public class LicenseTerms
    {
        public static readonly int _version = 2;
    }
}

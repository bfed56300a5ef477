/*
 * Lists three kinds of installer package that code can branch on.
 */
namespace CommunityInstaller
{
    public enum PackageKind
    {
        D4WPackage,
        PrePackagedExe,
        LegacyMsi
    }
}

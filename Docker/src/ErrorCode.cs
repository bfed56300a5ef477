/*
 * Named integer error codes: NoError is 0, the others are distinct, and the values 3 to 6 are not
 * assigned here.
 */
namespace Docker
{
    internal static class ErrorCode
    {
        internal const int NoError = 0;
        internal const int AccessDenied = 1;
        internal const int FrontEndRunning = 2;
        internal const int CorruptAdminSettings = 7;
        internal const int IncompatibleAdminSettings = 8;
        internal const int InvalidLicense = 9;
        internal const int MigrationFailure = 10;
        internal const int IncompatibleVersionPack = 11;
    }
}

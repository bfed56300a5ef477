// Stand-in for the HttpOverStream library (HTTP/1.1 over named pipes), written from the callers:
// the logger interface that its clients and listeners report through.
namespace HttpOverStream.Logging
{
    public interface ILoggerHttpOverStream
    {
        void LogError(string message);

        void LogWarning(string message);

        void LogVerbose(string message);
    }
}

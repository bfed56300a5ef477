/*
 * Wraps the no-version-check resolver. It first makes sure the service runs and takes the fixed
 * pipe name from that resolver, then asks the service for its version over that pipe. Only when
 * all four version parts match is the pipe returned without consulting IBackendAPIActions. A
 * mismatch is logged and the actions choose the outcome.
 */
using System;
using System.Threading.Tasks;
using HttpOverStream.NamedPipe;

namespace Docker.Core.BackendAPI
{
    /// <summary>
    /// Resolves the service pipe after making sure the service runs, and compares the service's
    /// version with this program's. On a difference the actions decide: fail, use the running
    /// service anyway, or serve the API from this process on a pipe of its own.
    /// </summary>
    public class BackendAPIPipeResolver : IBackendAPIPipeResolver
    {
        /// <summary>
        /// Pipe served by this process itself when a version mismatch is resolved with
        /// LaunchDebugServer.
        /// </summary>
        public const string DebugPipeName = "dockerBackendV2Debug";

        private readonly IVersion _version;
        private readonly IBackendAPIActions _backendAPIActions;
        private readonly BackendAPIPipeResolverWithNoVersionCheck _noVersionCheck;
        private readonly ILogger _logger = new Logger(typeof(BackendAPIPipeResolver));

        public BackendAPIPipeResolver(IVersion version, IBackendAPIActions backendAPIActions, ICmd cmd, ISettingsLoader settingsLoader)
        {
            _version = version;
            _backendAPIActions = backendAPIActions;
            // All service checks and the pipe name come from this inner resolver; this class adds
            // only the version comparison.
            _noVersionCheck = new BackendAPIPipeResolverWithNoVersionCheck(version, backendAPIActions, cmd, settingsLoader);
        }

        public void EnsureServiceIsRunning()
        {
            _noVersionCheck.EnsureServiceIsRunning();
        }

        public async Task<string> ResolvePipeAsync()
        {
            // Runs before the version request because that request needs a live service; a missing
            // or stopped service throws here.
            EnsureServiceIsRunning();
            var pipe = await _noVersionCheck.ResolvePipeAsync().ConfigureAwait(false);
            var serviceVersion = await GetServiceVersionAsync(pipe).ConfigureAwait(false);
            if (SameVersion(serviceVersion, _version))
            {
                return pipe;
            }

            _logger.Warning($"Service version {serviceVersion} differs from {_version}");
            // ConnectToRunningService keeps the mismatched pipe, LaunchDebugServer moves callers
            // to DebugPipeName, and any other answer throws a DockerException.
            switch (_backendAPIActions.NegotiateDebugVersionMismatch(serviceVersion))
            {
                case VersionMismatchResolution.ConnectToRunningService:
                    return pipe;
                case VersionMismatchResolution.LaunchDebugServer:
                    _logger.Info($"Starting the service API in this process on {DebugPipeName}");
                    _backendAPIActions.StartDebugAPIServer(DebugPipeName);
                    return DebugPipeName;
                default:
                    throw new DockerException($"Docker Desktop service version {serviceVersion} does not match version {_version}");
            }
        }

        private async Task<VersionModel> GetServiceVersionAsync(string pipe)
        {
            using var client = new NamedPipeHttpClientBuilder(pipe)
                .WithLogger(new LoggerAdapter(_logger))
                .WithDelegatingHandler(new LoggingMessageHandler(nameof(BackendAPIPipeResolver), new HttpClientExceptionInterceptor()))
                .Build();
            client.BaseAddress = new Uri(@"http://backend/");
            return await client.GetJsonAsync<VersionModel>("version").ConfigureAwait(false);
        }

        /// <summary>
        /// Compares Major, Minor, Patch and BuildNumber, so 4.1.0 build 100 against 4.1.0 build 101
        /// counts as a mismatch.
        /// </summary>
        private static bool SameVersion(IVersion a, IVersion b) =>
            a.Major == b.Major && a.Minor == b.Minor && a.Patch == b.Patch && a.BuildNumber == b.BuildNumber;
    }
}

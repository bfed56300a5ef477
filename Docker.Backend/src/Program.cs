using System;
using System.ServiceProcess;
using Docker.Backend.HttpAPI;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.Backend
{
    /// <summary>
    /// The privileged Windows service: while it runs, the backend HTTP API is served on its named
    /// pipe, with the controllers built by the service's own container.
    /// </summary>
    public class BackendService : ServiceBase
    {
        public const string Name = "com.docker.service";

        public const string PipeName = "dockerBackendV2";

        public static string LogPath => Paths.FullPath(Paths.CommonApplicationData, "service.txt");

        private IDisposable _server;

        public BackendService()
        {
            ServiceName = Name;
        }

        protected override void OnStart(string[] args)
        {
            Logger.Initialize(LogPath, ConsoleMode.Off);
            var di = new Singletons(new BackendServerModule());
            _server = Server.Start(PipeName, di.Get<IDockerUsersGroup>(), new ServiceActivator(di), new OwinLoggerFactory());
        }

        protected override void OnStop()
        {
            _server?.Dispose();
            _server = null;
        }
    }

    public static class Program
    {
        public static void Main()
        {
            ServiceBase.Run(new BackendService());
        }
    }
}

using System;
using System.Threading.Tasks;
using System.Web.Http;
using Docker.Backend.HttpAPI;
using Docker.Core;
using Docker.Core.BackendAPI;
using Docker.Core.Di;
using HttpOverStream.NamedPipe;
using HttpOverStream.Server.Owin;
using Owin;

namespace Docker.Backend.Tests
{
    /// <summary>
    /// The service's own container and HTTP configuration, served on a pipe of its own and called
    /// through the GUI's client. Server.Start can't run here (the caller's SID and the pipe ACL are
    /// Windows-only), so the host is started as it does, without the ACL. One host serves all the
    /// tests: under Mono, Web API can scan the loaded assemblies for controllers only once, before
    /// the Windows-only management assembly gets loaded.
    /// </summary>
    public sealed class BackendHost : IDisposable
    {
        private readonly IDisposable _server;

        public BackendHost()
        {
            PipeName = "backend-test-" + Guid.NewGuid().ToString("N");
            var di = new Singletons(new BackendServerModule(), new AdminSettingsModule(this));
            var getConfiguration = typeof(Server).GetMethod("GetConfiguration", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var config = (HttpConfiguration)getConfiguration.Invoke(null, new object[] { new ServiceActivator(di) });
            _server = CustomListenerHost.Start(app => app.UseWebApi(config), new NamedPipeListener(PipeName, null, null));
            Client = new BackendAPIClient(new PipeResolver(PipeName));
        }

        public string PipeName { get; }

        public BackendAPIClient Client { get; }

        /// <summary>
        /// The administrator's settings the service sees: none, as in the community edition, or
        /// these.
        /// </summary>
        public EnterpriseConfigurationFile AdminSettings { get; set; }

        public void Dispose()
        {
            _server.Dispose();
        }

        private class PipeResolver : IBackendAPIPipeResolver
        {
            private readonly string _pipeName;

            public PipeResolver(string pipeName)
            {
                _pipeName = pipeName;
            }

            public Task<string> ResolvePipeAsync() => Task.FromResult(_pipeName);

            public void EnsureServiceIsRunning()
            {
            }
        }

        private class AdminSettingsModule : Module, IEnterpriseConfigurationFileLoader
        {
            private readonly BackendHost _host;

            public AdminSettingsModule(BackendHost host)
            {
                _host = host;
            }

            protected override void Configure()
            {
                Bind<IEnterpriseConfigurationFileLoader>(this);
            }

            public EnterpriseConfigurationFile Get() => _host.AdminSettings;
        }
    }
}

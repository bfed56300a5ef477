/*
 * Binds a new CommandLineOptions instance and maps IExperimentalFeatures to ExperimentalFeatures
 * when the module is configured.
 */
namespace Docker.Backend
{
    using Core;
    using Core.Di;
    using Core.Features;

    public class BackendServerModule : Module
    {
        protected override void Configure()
        {
            this.Bind<CommandLineOptions>(new CommandLineOptions());
            this.Bind<IExperimentalFeatures, ExperimentalFeatures>();
        }
    }
}

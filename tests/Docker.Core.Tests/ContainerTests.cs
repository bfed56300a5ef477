/*
 * Checks the Singletons container: explicit module bindings, [ImplementedBy] defaults, constructor
 * injection, one shared instance per implementation type, and NewInstance for fresh objects. An
 * interface with no binding is refused.
 */
using System;
using Docker.Core;
using Docker.Core.Di;
using Xunit;

namespace Docker.Core.Tests
{
    public class ContainerTests
    {
        private class TestModule : Module
        {
            private readonly ISettingsLoader _loader;

            public TestModule(ISettingsLoader loader)
            {
                _loader = loader;
            }

            protected override void Configure()
            {
                // Binds this very instance, so Get returns the same loader.
                Bind(_loader);
                Bind<IEdition, Edition>();
            }
        }

        [Fact]
        public void ResolvesBindingsAttributesAndConstructorsOnceEach()
        {
            var loader = new SettingsLoader(TempFile.Path());
            var di = new Singletons(new TestModule(loader));

            Assert.Same(loader, di.Get<ISettingsLoader>());
            // [ImplementedBy] on ICmd, constructor injection of IComponentVersions into Edition.
            Assert.IsType<Cmd>(di.Get<ICmd>());
            Assert.IsType<Edition>(di.Get<IEdition>());
            // One instance per implementation type, whether asked by interface or by class.
            Assert.Same(di.Get<ICmd>(), di.Get<Cmd>());
            Assert.Same(di.Get<Mediator<ContainerEngineMode>>(), di.Get<Mediator<ContainerEngineMode>>());
            Assert.Same(di, di.Get<Singletons>());
            // Controllers get a new instance each time.
            Assert.NotSame(di.NewInstance(typeof(Cmd)), di.Get<Cmd>());
        }

        [Fact]
        public void RefusesUnboundInterfaces()
        {
            var di = new Singletons();
            // IDisposable has no binding, so Get throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => di.Get<IDisposable>());
        }
    }
}

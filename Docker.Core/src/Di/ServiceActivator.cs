/*
 * Web API controller activator that asks Singletons for a new instance of the requested type; the
 * request and descriptor are ignored, and an instance that is not an IHttpController comes back as
 * null.
 */
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;

namespace Docker.Core.Di
{
    public class ServiceActivator : IHttpControllerActivator
    {
        private readonly Singletons _singletons;

        public ServiceActivator(Singletons singletons)
        {
            _singletons = singletons;
        }

        public IHttpController Create(HttpRequestMessage request, HttpControllerDescriptor controllerDescriptor,
            System.Type controllerType)
        {
            return _singletons.NewInstance(controllerType) as IHttpController;
        }
    }
}

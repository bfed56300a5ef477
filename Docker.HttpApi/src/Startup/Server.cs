/*
 * Hosts the HTTP API over a named pipe. Start wraps a Web API configuration in an OWIN startup and
 * hands it, with a listener on the given pipe, to CustomListenerHost. The overload that takes a
 * startup delegate skips that configuration and uses the caller's pipeline. GetConfiguration wires
 * up routing, camelCase JSON, the exception handler and request logging. It also swaps in the
 * supplied controller activator when one is given.
 */
using Docker.ApiServices;
using Docker.Core;
using Docker.Core.Features;
using Docker.Core.Logging;
using Docker.HttpApi.Controllers;
using HttpOverStream.Server.Owin;
using Newtonsoft.Json.Serialization;
using Owin;
using System;
using System.Web.Http.Dispatcher;
using HttpOverStream.NamedPipe;
using Docker.Core.Backend;
using Microsoft.Owin.Logging;
using System.Web.Http;
using System.Net.Http.Formatting;

namespace Docker.HttpApi.Startup
{
    public static class Server
    {
        public static IDisposable Start(string pipeName, IHttpControllerActivator serviceActivator = null, ILoggerFactory loggerFactory = null)
        {
            Action<IAppBuilder> startup = appBuilder =>
            {
                appBuilder.UseWebApi(GetConfiguration(serviceActivator));
            };

            return CustomListenerHost.Start(startup, new NamedPipeListener(pipeName));
        }

        private static HttpConfiguration GetConfiguration(IHttpControllerActivator serviceActivator)
        {
            var config = new HttpConfiguration();
            // Attribute routes are mapped before the conventional {controller}/{id} route, so the
            // Route attributes on the actions define the endpoints.
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "WebApi",
                routeTemplate: "{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
                );

            // Property names are written in camelCase.
            config.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            config.Formatters.JsonFormatter.UseDataContractJsonSerializer = false;
            // Host-level authentication and the host principal are not applied to requests.
            config.SuppressDefaultHostAuthentication();
            config.SuppressHostPrincipal();

            config.Services.Replace(typeof(System.Web.Http.ExceptionHandling.IExceptionHandler), new HttpServerExceptionSerializer());

            if (serviceActivator != null)
            {
                // Every controller shown takes constructor arguments, so creating them depends on
                // the activator supplied here.
                config.Services.Replace(typeof(IHttpControllerActivator), serviceActivator);
            }

            config.MessageHandlers.Add(new LoggingMessageHandler("Server", new IResponseInterceptor[0]));

            return config;
        }

        public static IDisposable Start(string pipeName, Action<IAppBuilder> startup)
        {
            return CustomListenerHost.Start(startup, new NamedPipeListener(pipeName));
        }
    }
}

/*
 * Hosts the backend's Web API on a named pipe rather than a TCP port. Start builds an access list
 * granting full control to the docker users group and the current process user. It then starts an
 * OWIN listener whose pipeline is configured by GetConfiguration; disposing the returned object
 * stops it. GetConfiguration wires routing, camel-case JSON, exception serialisation, optional
 * controller activation and request logging.
 */
using HttpOverStream.NamedPipe;
using HttpOverStream.Server.Owin;
using Docker.Core;
using Docker.Core.Logging;
using Newtonsoft.Json.Serialization;
using Owin;
using System;
using System.IO.Pipes;
using System.Net.Http.Formatting;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using Microsoft.Owin.BuilderProperties;
using Microsoft.Owin.Logging;

namespace Docker.Backend.HttpAPI
{
    public static class Server
    {
        public static IDisposable Start(
            string pipeName,
            IDockerUsersGroup dockerUsersGroup,
            IHttpControllerActivator serviceActivator = null,
            ILoggerFactory loggerFactory = null)
        {
            Action<Owin.IAppBuilder> useWebApi = (appBuilder) =>
            {
                appBuilder.UseWebApi(GetConfiguration(serviceActivator));
            };

            PipeSecurity pipeSecurity = new PipeSecurity();
            // Grants the docker users group SID full control; the second rule below gives the same
            // to the user the process runs as.
            PipeAccessRule dockerUsersAccessRule = new PipeAccessRule(dockerUsersGroup.Sid, PipeAccessRights.FullControl, AccessControlType.Allow);
            pipeSecurity.AddAccessRule(dockerUsersAccessRule);

            PipeAccessRule current = new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow);
            pipeSecurity.AddAccessRule(current);

            return CustomListenerHost.Start(useWebApi,
                new NamedPipeListener(pipeName, null, pipeSecurity));
        }

        private static HttpConfiguration GetConfiguration(IHttpControllerActivator serviceActivator)
        {
            HttpConfiguration config = new HttpConfiguration();

            // Attribute routes are mapped first; actions without a Route attribute, such as
            // VersionController.Version, are reached through the conventional route below.
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "WebApi",
                routeTemplate: "{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            // JSON uses camel-case property names and is written by Json.NET instead of the
            // DataContract serializer.
            config.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            config.Formatters.JsonFormatter.UseDataContractJsonSerializer = false;

            config.Services.Replace(
                typeof(System.Web.Http.ExceptionHandling.IExceptionHandler),
                new HttpServerExceptionSerializer());

            // Without a supplied activator the default one stays, so controllers then need
            // parameterless constructors.
            if (serviceActivator != null)
            {
                config.Services.Replace(
                    typeof(System.Web.Http.Dispatcher.IHttpControllerActivator),
                    serviceActivator);
            }

            config.MessageHandlers.Add(new LoggingMessageHandler("Server"));

            return config;
        }
    }
}

// Stand-in for the Owin, Microsoft.Owin and Web API OWIN host libraries, written from the callers:
// the app builder that the HTTP servers configure, UseWebApi handing each request to Web API's
// HttpServer, the OWIN context that controllers read from their request, and the Owin logging
// interfaces. Only the members the project calls, plus what the pipe listener host needs to run them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin;
using Microsoft.Owin.BuilderProperties;

namespace Owin
{
    /// <summary>Collects the middleware of one OWIN application, in the order added.</summary>
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        /// <summary>Adds a middleware; it calls the next one to go on, or answers itself.</summary>
        IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> middleware);
    }

    public static class WebApiAppBuilderExtensions
    {
        /// <summary>
        /// Ends the pipeline with Web API: each request becomes an HttpRequestMessage carrying the
        /// OWIN context, goes through an HttpServer built on the configuration, and its response is
        /// copied back. The server is disposed when the host stops.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            var server = new HttpServer(configuration);
            var invoker = new HttpMessageInvoker(server, true);
            new AppProperties(app.Properties).OnAppDisposing.Register(() => invoker.Dispose());
            return app.Use((context, next) => SendToWebApiAsync(invoker, context));
        }

        private static async Task SendToWebApiAsync(HttpMessageInvoker invoker, IOwinContext context)
        {
            var owinRequest = context.Request;
            var host = owinRequest.Headers.TryGetValue("Host", out var hosts) ? hosts.FirstOrDefault() : null;
            var uri = new Uri("http://" + (string.IsNullOrEmpty(host) ? "localhost" : host) + owinRequest.Path + owinRequest.QueryString);
            using (var request = new HttpRequestMessage(new HttpMethod(owinRequest.Method), uri))
            {
                request.Content = new StreamContent(owinRequest.Body ?? Stream.Null);
                foreach (var header in owinRequest.Headers)
                {
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                request.Properties[OwinHttpRequestMessageExtensions.OwinContextKey] = context;

                using (var response = await invoker.SendAsync(request, owinRequest.CallCancelled).ConfigureAwait(false))
                {
                    var owinResponse = context.Response;
                    owinResponse.StatusCode = (int)response.StatusCode;
                    owinResponse.ReasonPhrase = response.ReasonPhrase;
                    var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
                    foreach (var header in headers)
                    {
                        owinResponse.Headers[header.Key] = header.Value.ToArray();
                    }
                    if (response.Content != null)
                    {
                        await response.Content.CopyToAsync(owinResponse.Body).ConfigureAwait(false);
                    }
                }
            }
        }
    }
}

namespace Owin.Builder
{
    /// <summary>The app builder the listener host hands to the startup action.</summary>
    public class AppBuilder : IAppBuilder
    {
        private readonly List<Func<IOwinContext, Func<Task>, Task>> _middleware = new List<Func<IOwinContext, Func<Task>, Task>>();

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> middleware)
        {
            _middleware.Add(middleware);
            return this;
        }

        /// <summary>Chains the middleware; past the last one the response is 404.</summary>
        public Func<IOwinContext, Task> Build()
        {
            Func<IOwinContext, Task> app = context =>
            {
                context.Response.StatusCode = 404;
                return Task.FromResult(0);
            };
            for (var i = _middleware.Count - 1; i >= 0; i--)
            {
                var middleware = _middleware[i];
                var next = app;
                app = context => middleware(context, () => next(context));
            }
            return app;
        }
    }
}

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }

        IOwinResponse Response { get; }
    }

    public interface IOwinRequest
    {
        string Method { get; }

        /// <summary>The path, from its leading '/'.</summary>
        string Path { get; }

        /// <summary>The query with its leading '?', or empty.</summary>
        string QueryString { get; }

        IDictionary<string, string[]> Headers { get; }

        Stream Body { get; }

        /// <summary>Cancelled when the caller goes away or the host stops.</summary>
        CancellationToken CallCancelled { get; }

        /// <summary>The caller, as the host identified it; null when it could not.</summary>
        IPrincipal User { get; set; }
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }

        string ReasonPhrase { get; set; }

        IDictionary<string, string[]> Headers { get; }

        Stream Body { get; }
    }

    public class OwinContext : IOwinContext
    {
        public OwinContext(OwinRequest request, OwinResponse response)
        {
            Request = request;
            Response = response;
        }

        public IOwinRequest Request { get; }

        public IOwinResponse Response { get; }
    }

    public class OwinRequest : IOwinRequest
    {
        public string Method { get; set; }

        public string Path { get; set; }

        public string QueryString { get; set; } = "";

        public IDictionary<string, string[]> Headers { get; } = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        public Stream Body { get; set; }

        public CancellationToken CallCancelled { get; set; }

        public IPrincipal User { get; set; }
    }

    public class OwinResponse : IOwinResponse
    {
        public int StatusCode { get; set; } = 200;

        public string ReasonPhrase { get; set; }

        public IDictionary<string, string[]> Headers { get; } = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        public Stream Body { get; set; } = new MemoryStream();
    }
}

namespace Microsoft.Owin.BuilderProperties
{
    /// <summary>Typed view of the app builder properties that the host sets.</summary>
    public class AppProperties
    {
        public const string OnAppDisposingKey = "host.OnAppDisposing";

        private readonly IDictionary<string, object> _properties;

        public AppProperties(IDictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>Cancelled when the host stops; none when the host gave no token.</summary>
        public CancellationToken OnAppDisposing =>
            _properties.TryGetValue(OnAppDisposingKey, out var token) && token is CancellationToken t ? t : CancellationToken.None;
    }
}

namespace Microsoft.Owin.Logging
{
    public interface ILogger
    {
        bool WriteCore(TraceEventType eventType, int eventId, object state, Exception exception, Func<object, Exception, string> formatter);
    }

    public interface ILoggerFactory
    {
        ILogger Create(string name);
    }
}

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        internal const string OwinContextKey = "MS_OwinContext";

        /// <summary>The OWIN context the host put on the request, or null outside an OWIN host.</summary>
        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            return request.Properties.TryGetValue(OwinContextKey, out var context) ? context as IOwinContext : null;
        }
    }
}

namespace System.Web.Http
{
    public static class OwinHttpConfigurationExtensions
    {
        /// <summary>
        /// Drops the caller identity the host put on each request, so that Web API sees no
        /// authenticated user from the host.
        /// </summary>
        public static void SuppressDefaultHostAuthentication(this HttpConfiguration configuration)
        {
            configuration.MessageHandlers.Insert(0, new SuppressHostAuthenticationHandler());
        }

        private class SuppressHostAuthenticationHandler : DelegatingHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var context = request.GetOwinContext();
                if (context != null)
                {
                    context.Request.User = null;
                }
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}

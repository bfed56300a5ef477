/*
 * Sends start, stop and reset requests as empty POSTs to the backend process over a named-pipe
 * HTTP client. Each call returns at once while the request runs on a worker thread. Any failure is
 * logged as an error and never reaches the caller, whether a non-success status or a pipe
 * connection that does not open within ten seconds.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Docker.Core;
using HttpOverStream.NamedPipe;

namespace Docker.ApiServices.Kubernetes
{
    /// <summary>
    /// Asks the backend process, over its pipe, to start, stop or reset the cluster in the VM.
    /// The calls do not wait; a failure is logged.
    /// </summary>
    public class KubernetesDriverClient : IKubernetesDriverClient
    {
        private readonly HttpClient _client;
        private readonly ILogger _logger = new Logger(typeof(KubernetesDriverClient));

        public KubernetesDriverClient()
        {
            // One client is built per instance and reused for every request; the logger adapter
            // routes the client's own logging into this class's logger.
            _client = new NamedPipeHttpClientBuilder("dockerBackendApiServer")
                .WithLogger(new LoggerAdapter(_logger))
                .WithNamedPipeConnectionTimeout(TimeSpan.FromSeconds(10))
                .Build();
        }

        public void StartKubernetes() => Post("/kubernetes/start");

        public void StopKubernetes() => Post("/kubernetes/stop");

        public void ResetKubernetes() => Post("/kubernetes/reset");

        private void Post(string path)
        {
            Task.Run(async () =>
            {
                try
                {
                    using (var response = await _client.PostAsync(path, null).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"POST {path} failed: {e.Message}");
                }
            });
        }
    }
}

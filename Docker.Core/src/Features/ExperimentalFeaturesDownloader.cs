/*
 * Fetches the experimental features JSON as text from a URL derived from the channel's appcast
 * endpoint.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.Core.Features
{
    public class ExperimentalFeaturesDownloader : IExperimentalFeaturesDownloader
    {
        private readonly IChannel _channel;

        public ExperimentalFeaturesDownloader(IChannel channel)
        {
            _channel = channel;
        }

        public async Task<string> DownloadFeaturesAsync(CancellationToken cancellationToken)
        {
            // An endpoint ending in /appcast.xml becomes one ending in /features.json; if that
            // substring is absent, the endpoint is fetched unchanged.
            string featuresUrl = _channel.EndPoint.Replace("/appcast.xml", "/features.json");

            using (var client = new HttpClient())
            {
                var response = await client.GetAsync(featuresUrl, cancellationToken);
                // A non-success status throws here instead of returning an error body.
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsStringAsync();
            }
        }
    }
}

/*
 * Abstracts downloading the features text asynchronously, naming ExperimentalFeaturesDownloader as
 * the implementation; the token cancels the request.
 */
using Docker.Core.Di;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.Core.Features
{
    [ImplementedBy(typeof(ExperimentalFeaturesDownloader))]
    public interface IExperimentalFeaturesDownloader
    {
        Task<string> DownloadFeaturesAsync(CancellationToken cancellationToken);
    }
}

/*
 * Declares running WSL commands from an argument string, either long-lived with output streamed to
 * caller streams or short-lived with a collected result.
 */
using Docker.Core.Di;
using System.Threading.Tasks;

namespace Docker.ApiServices.WSL2
{
    [ImplementedBy(typeof(WslCommand))]
    public interface IWslCommand
    {
        bool WslExeAvailable { get; }

        Task<int> RunLongLivedAsync(string args, System.IO.Stream outStream, System.IO.Stream errStream);

        Task<WslShortLivedCommandResult> RunShortLivedAsync(string args, System.IO.Stream stdin = null);
    }
}

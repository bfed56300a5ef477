/*
 * Abstracts running the WSL executable, either streaming a long-lived process's output or
 * collecting a short one's.
 */
using System;
using System.Threading.Tasks;
using System.IO;

namespace Docker.InstallerCli.Wsl
{
    public interface IWslCommand
    {
        bool ExeAvailable { get; }
        Task<int> RunLongLivedAsync(string args, Stream outstream, Stream errStream);
        Task<WslShortLivedCommandResult> RunShortLivedAsync(string args, Stream stdin = null, TimeSpan? timeout = null);
    }
}

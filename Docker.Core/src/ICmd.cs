using System.IO;
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(Cmd))]
    public interface ICmd
    {
        /// <summary>Runs the program to its end and returns its exit code.</summary>
        int Run(string exe, string args);

        Cmd.ProcessExecutionInfo Run(string exe, string args, int timeout);

        Cmd.ProcessExecutionInfo Run(string exe, string args, string stdin);

        Cmd.ProcessExecutionInfo Run(string exe, string args, string stdin, int timeout);

        Cmd.ProcessExecutionInfo Run(string exe, string args, int timeout, Cmd.ProcessOptions options);

        Task<Cmd.AsyncProcessExecutionInfo> RunAsync(string exe, string args, Stream stdout, Stream stderr);

        /// <summary>Starts the program in a window of its own, without waiting for it.</summary>
        void RunWindowed(string exe, string args);

        /// <summary>Runs the program elevated (UAC) and returns its exit code.</summary>
        int AskForElevated(string exe, string args);
    }
}

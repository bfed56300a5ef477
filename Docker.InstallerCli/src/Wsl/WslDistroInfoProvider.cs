/*
 * Lists WSL distributions by running WSL with "-l -v --all" and parsing the table it prints. Each
 * failure handled here yields an empty sequence instead of an exception: the OS cannot run WSL 2,
 * WSL exits nonzero, or the executable cannot be started.
 */
using Docker.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Docker.InstallerCli.Wsl
{
    public class WslDistroInfoProvider : IWslDistroInfoProvider
    {
        private readonly IWslCommand _cmd;
        private readonly IWindowsOsInfo _windowsOsInfo;

        public WslDistroInfoProvider(IWslCommand cmd, IWindowsOsInfo windowsOsInfo)
        {
            _cmd = cmd;
            _windowsOsInfo = windowsOsInfo;
        }

        public async Task<IEnumerable<WslDistro>> GetAllWslDistrosAsync()
        {
            // Checked first, so WSL is not launched at all on systems that cannot run WSL 2.
            if (!_windowsOsInfo.CanRunWSL2)
            {
                return Enumerable.Empty<WslDistro>();
            }

            try
            {
                WslShortLivedCommandResult res = await _cmd.RunShortLivedAsync("-l -v --all")
                    .ConfigureAwait(false);
                if (res.ExitCode != 0)
                {
                    return Enumerable.Empty<WslDistro>();
                }

                return ParseDistrosOutput(res.Stdout);
            }
            catch (FileNotFoundException)
            {
                // WSL command is not installed
                return Enumerable.Empty<WslDistro>();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // WSL command is not installed
                return Enumerable.Empty<WslDistro>();
            }
        }

        /// <summary>
        /// Iterator method: parsing runs lazily when the result is enumerated, so exceptions such
        /// as a FormatException from int.Parse surface there, not inside the try in
        /// GetAllWslDistrosAsync.
        /// </summary>
        private static IEnumerable<WslDistro> ParseDistrosOutput(string output)
        {
            // The first line is the column header and is skipped. Splitting on '\n' leaves any
            // trailing '\r', which Trim removes below.
            IEnumerable<string> lines = output.Split('\n').Skip(1);

            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                bool defaultFlag = line[0] == '*';
                // The first column holds '*' for the default distro and padding otherwise, so it
                // is dropped before splitting. For example, "* Ubuntu Running 2" gives name
                // Ubuntu, state Running and version 2.
                string strippedFlag = line.Substring(1);
                string[] words = strippedFlag.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Lines that do not split into exactly three words are skipped, such as one whose
                // name contains a space.
                if (words.Length != 3)
                {
                    continue;
                }
                var name = words[0];
                var state = words[1];
                var wslVersion = int.Parse(words[2]);
                yield return new WslDistro
                {
                    IsDefault = defaultFlag,
                    Name = name,
                    WslVersion = wslVersion,
                    State = state,
                };
            }
        }
    }

    public class WslKernelUpdateNotInstalledException: Exception
    {
        public WslKernelUpdateNotInstalledException() { }
    }
}

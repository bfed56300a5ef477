/*
 * Lists WSL distributions by running the WSL command with "-l -v --all" and parsing its table into
 * WslDistro values, and adds filters over such lists. GetAllWslDistrosAsync returns an empty
 * sequence when the OS cannot run WSL 2, when the command exits non-zero, or when launching it
 * throws FileNotFoundException or Win32Exception. Callers narrow the result with the extension
 * methods.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Docker.Core;

namespace Docker.ApiServices.WSL2
{
    public static class WslDistroExtensions
    {
        public static IEnumerable<WslDistro> WithWsl2PlusOnly(this IEnumerable<WslDistro> source)
        {
            return source.Where(d => d.WslVersion >= 2);
        }

        /// <summary>
        /// Drops distributions named exactly docker-desktop or docker-desktop-data; the comparison
        /// is case-sensitive.
        /// </summary>
        public static IEnumerable<WslDistro> WithoutDockerDesktopDistros(this IEnumerable<WslDistro> source)
        {
            return source
                .Where(d => d.Name != "docker-desktop" && d.Name != "docker-desktop-data");
        }

        /// <summary>
        /// The cast to WslDistro? lets FirstOrDefault return null when no entry is marked default,
        /// rather than a zeroed struct.
        /// </summary>
        public static WslDistro? Default(this IEnumerable<WslDistro> source) =>
            source
                .Where(d => d.IsDefault)
                .Select(d => (WslDistro?) d)
                .FirstOrDefault();
    }

    /// <summary>
    /// One row of the distribution listing: name, default flag, state and WSL version.
    /// </summary>
    public struct WslDistro
    {
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public int WslVersion { get; set; }
        public string State { get; set; }
    }

    public class WslDistroInfoProvider : IWslDistroInfoProvider
    {
        private readonly IWslCommand _cmd;
        private readonly IWindowsOsInfo _windowsOsInfo;

        public WslDistroInfoProvider(IWslCommand cmd, IWindowsOsInfo windowsOsInfo)
        {
            _cmd = cmd;
            _windowsOsInfo = windowsOsInfo;
        }

        public async Task<IEnumerable<WslDistro>>GetAllWslDistrosAsync()
        {
            if (!_windowsOsInfo.CanRunWSL2)
            {
                return Enumerable.Empty<WslDistro>();
            }

            try
            {
                var result = await _cmd
                    .RunShortLivedAsync("-l -v --all")
                    .ConfigureAwait(false);

                if (result.ExitCode != 0)
                {
                    return Enumerable.Empty<WslDistro>();
                }
                
                // ParseDistrosOutput is an iterator, so its parsing runs when the caller
                // enumerates the result, after this method has returned and outside this try.
                return ParseDistrosOutput(result.Stdout);
            }
            catch (FileNotFoundException)
            {
                return Enumerable.Empty<WslDistro>();
            }
            catch (Win32Exception)
            {
                return Enumerable.Empty<WslDistro>();
            }
        }

        private static IEnumerable<WslDistro> ParseDistrosOutput(string output)
        {
            // Example output
            //  NAME                   STATE           VERSION
            //  * Ubuntu                 Running         1
            //    docker-desktop-data    Stopped         2
            //    docker-desktop         Running         2

            var splitted = output.Split('\n').Skip(1);
            // Skip(1) drops the header row. Splitting on '\n' leaves any trailing '\r' on a line,
            // and Trim removes it later.
            foreach (var line in splitted)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Column 0 holds either '*' for the default distribution or a space, and
                // Substring(1) drops it in both cases. Example: "* Ubuntu   Running   1" gives
                // IsDefault true, Name Ubuntu, State Running and WslVersion 1.
                var isDefault = line[0] == '*';
                var lineWithoutStar = line.Substring(1).Trim();
                var splitByWhitespace = 
                    lineWithoutStar.Split(new[] {' ', '\t'}, System.StringSplitOptions.RemoveEmptyEntries);
                // Rows that don't split into exactly three fields are skipped; int.Parse throws if
                // the version field isn't numeric.
                if (splitByWhitespace.Length == 3)
                {
                    var name = splitByWhitespace[0];
                    var version = int.Parse(splitByWhitespace[2]);

                    yield return new WslDistro
                    {
                        IsDefault = isDefault, 
                        Name = name, 
                        State = splitByWhitespace[1],
                        WslVersion = version
                    };
                }
            }
        }
    }
}

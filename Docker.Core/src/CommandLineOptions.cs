/*
 * Parses the arguments once, in the constructor, into read-only properties. Flags that carry
 * values are matched by case-insensitive prefix, and options that are absent or unreadable stay
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Docker.Core
{
    /// <summary>
    /// The GUI's command line: --unattended, --log-dir=DIR, --license-file=FILE,
    /// --start-engine=linux|windows and --use-wsl2=true|false. Unknown arguments, and values that
    /// can't be read, are ignored.
    /// </summary>
    public class CommandLineOptions
    {
        public CommandLineOptions() : this(new string[0])
        {
        }

        public CommandLineOptions(IReadOnlyCollection<string> args)
        {
            // An exact, case-sensitive match, unlike the flags that carry values.
            Unattended = args.Contains("--unattended");
            LogDirectory = Value(args, "--log-dir=");
            LicenseFilePath = Value(args, "--license-file=");
            // Case-insensitive: "windows" gives Windows and "posix" gives Linux through the alias.
            // A missing flag gives null, which fails to parse.
            if (Enum.TryParse(Value(args, "--start-engine="), true, out ContainerEngineMode engine))
            {
                StartEngine = engine;
            }
            // "TRUE" parses, but "1" or "yes" leave UseWSL2 null.
            if (bool.TryParse(Value(args, "--use-wsl2="), out var useWsl2))
            {
                UseWSL2 = useWsl2;
            }
        }

        public bool Unattended { get; }
        public string LogDirectory { get; }
        public string LicenseFilePath { get; }
        public ContainerEngineMode? StartEngine { get; }
        public bool? UseWSL2 { get; }

        /// <summary>
        /// The last match wins: "--log-dir=a --log-dir=b" gives "b", and no match gives null.
        /// </summary>
        private static string Value(IEnumerable<string> args, string prefix)
        {
            return args.Where(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Substring(prefix.Length)).LastOrDefault();
        }
    }
}

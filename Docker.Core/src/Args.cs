using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Docker.Core
{
    /// <summary>
    /// Reads "--name=value" command-line flags and writes argument lists back as one Windows command line.
    /// </summary>
    public static class Args
    {
        /// <summary>
        /// The value of the first "--name=value" argument, or null. The flag may be given with or
        /// without its trailing '=', and its name matches without regard to case.
        /// </summary>
        public static string GetValue(IList<string> args, string flag)
        {
            var prefix = flag.TrimEnd('=') + "=";
            var arg = args.FirstOrDefault(a => a != null && a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            return arg?.Substring(prefix.Length);
        }

        /// <summary>
        /// Like GetValue, with the quotes around the path removed ("--dir=\"C:\a b\"" gives C:\a b).
        /// </summary>
        public static string GetPath(IList<string> args, string flag)
        {
            var value = GetValue(args, flag);
            return value?.Trim().Trim('"');
        }

        /// <summary>
        /// Joins the arguments into one command line that Windows splits back into the same list:
        /// an argument that is empty or holds a space, tab or quote is quoted, its quotes and the
        /// backslashes before them escaped.
        /// </summary>
        public static string ToString(List<string> args)
        {
            return string.Join(" ", args.Select(Quote));
        }

        private static string Quote(string arg)
        {
            if (!string.IsNullOrEmpty(arg) && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return arg;
            }
            var sb = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in arg ?? "")
            {
                if (c == '\\') { backslashes++; continue; }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            return sb.Append('"').ToString();
        }
    }
}

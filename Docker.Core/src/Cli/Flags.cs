/*
 * Wraps a raw argument list and answers flag questions about it: whether a bare flag is present,
 * and what value follows `=` in a `name=value` argument. Callers either act straight away (`If`,
 * `With`) or queue a settings change to apply later (`AddIf`).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Docker.Core.cli
{
    public class Flags
    {
        private readonly IEnumerable<String> _args;

        public Flags(IEnumerable<String> args)
        {
            _args = args;
        }

        /// <summary>
        /// Exact string equality on a whole argument, so a `name=value` argument does not count as
        /// present.
        /// </summary>
        public bool Contains(string name)
        {
            return _args.Contains(name);
        }

        public void If(string name, Action action)
        {
            if (Contains(name))
            {
                action();
            }
        }

        /// <summary>
        /// The value is read now and captured in the queued lambda, so later settings changes do
        /// not read the arguments again.
        /// </summary>
        public void AddIf(string name, Action<Settings, string> settingsChange, List<Action<Settings>> changes)
        {
            var value = Value(name);
            if (!String.IsNullOrEmpty(value))
            {
                changes.Add((settings) => settingsChange(settings, value));
            }
        }

        public void With(string name, Action<String> action)
        {
            var value = Value(name);
            if (!String.IsNullOrEmpty(value))
            {
                action(value);
            }
        }

        private String Value(String name)
        {
            // Takes the first argument that starts with `name`. If that argument has no `=`, the
            // result is null even when a later one has a value.
            return _args.Where(e => e.StartsWith(name)).Select(e => ExtractValue(e)).FirstOrDefault();
        }

        private static string ExtractValue(string flag)
        {
            // Splits at the first `=` only, so `--opt=a=b` yields `a=b`.
            var parts = flag.Split(new[] { '=' }, 2);
            return parts.Length > 1 ? parts[1] : null;
        }
    }
}

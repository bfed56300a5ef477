/*
 * Prepares log text and JSON for sharing. It trims logs to their tail and replaces the machine
 * name, the user name, dotted four-number groups and the name segment of Users\ paths with
 * [REDACTED], sparing a group equal to the informational version. RedactJson rebuilds a JSON tree,
 * applying the same redaction to every string value.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Docker.Core.Logging
{
    public class LogEditor
    {
        private IVersion _version;

        public LogEditor(IVersion version)
        {
            _version = version;
        }

        /// <summary>
        /// Keeps the last numChars characters and adds "..." in front when something was cut:
        /// "abcdef" with 3 gives "...def", and a numChars at least the length returns the logs
        /// unchanged.
        /// </summary>
        public string TrimLogs(string logs, int numChars)
        {
            if (string.IsNullOrEmpty(logs))
            {
                return "";
            }
            int index = Math.Max(0, logs.Length - numChars);
            string retval = logs.Substring(index);
            if (index > 0)
            {
                retval = "..." + retval;
            }
            return retval;
        }

        public string RedactLogs(string logs)
        {
            if (string.IsNullOrEmpty(logs))
            {
                return "";
            }
            // Redact machine name
            logs = logs.Replace(Environment.MachineName, "[REDACTED]");
            // A plain substring replace, so the name is also replaced where it appears inside
            // longer words.
            logs = logs.Replace(Environment.UserName, "[REDACTED]");
            logs = RedactIpAddressesNotVersion(logs);
            logs = RedactUserFilepaths(logs);
            return logs;
        }

        private string RedactIpAddressesNotVersion(string input)
        {
            // Splits on every line-ending style and rejoins with \n, so \r\n endings come out as
            // \n.
            var inputArray = input.Split(new[] { "\r\n", "\r", "\n" },
                StringSplitOptions.None);

            return string.Join("\n", from line in inputArray
                                     select RedactIpAddresses(line));
        }

        private string RedactIpAddresses(string input)
        {
            // Matches four groups of one to three digits, so version-like numbers match as well as
            // IP addresses.
            return Regex.Replace(input, @"[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}", VersionMatcher);
        }

        private string VersionMatcher(Match match)
        {
            if (match.Value.Equals(_version.Informational))
            {
                return match.Value;
            }
            return "[REDACTED]";
        }


        private static string RedactUserFilepaths(string retval)
        {
            // Replaces the segment between Users\ and the next backslash (1 to 100 characters):
            // C:\Users\name\x becomes C:\Users\[REDACTED]\x.
            return Regex.Replace(retval, @"Users\\[^\\\\]{1,100}\\", @"Users\[REDACTED]\");
        }

        public string RedactJson(string json)
        {
            // JToken.Parse throws on invalid JSON; the output is compact, with no indentation.
            return Redact(JToken.Parse(json)).ToString(Formatting.None);
        }

        private JToken Redact(JToken data)
        {
            switch(data)
            {
                case JValue v:
                    return Redact(v);
                case JArray a:
                    return Redact(a);
                case JObject o:
                    return Redact(o);
            }
            // Any token kind other than a value, array or object throws.
            throw new InvalidOperationException($"Cannot handle token {data}");
        }

        private JValue Redact(JValue v)
        {
            if (v.Type == JTokenType.String)
            {
                // Only string values are redacted; numbers, booleans and nulls pass through
                // unchanged.
                return new JValue(RedactLogs(v.Value<string>()));
            }
            return v;
        }

        private JArray Redact(JArray v)
        {
            return new JArray(v.Children().Select(t => Redact(t)));
        }

        private JObject Redact(JObject o)
        {
            // Property names are kept as they are; only their values are redacted.
            return new JObject(o.Properties().Select(p => new JProperty(p.Name, Redact(p.Value))));
        }
    }
}

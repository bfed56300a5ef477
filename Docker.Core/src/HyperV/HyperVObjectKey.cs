/*
 * Holds a CIM object path (server, namespace, class and key property values) and converts it
 * between forms. The constructor captures it from a live infrastructure object, and Parse reads it
 * from a path string. ToString writes it back in the same syntax, escaping string values to match
 * the unescaping in Parse. Get builds a key-only instance from the class definition and asks the
 * session for the full object, and GetInfrastructureObject wraps that result with the scope's
 * mapper.
 */
namespace Docker.Core.HyperV
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    using Microsoft.Management.Infrastructure;

    using SimCim.Core;

    internal struct HyperVObjectKey
    {
        /// <summary>
        /// Optional \\server\ prefix, optional namespace ending in ':', a class name, then optional
        /// .key=value pairs separated by commas with double-quoted, single-quoted or bare values.
        /// Repeated pairs accumulate as captures of the keys and values groups.
        /// </summary>
        private static readonly Regex _wmiObjectPathParser = new Regex(@"(?:\\\\(?<server>[^\\]+)\\)?(?:(?<namespace>[^:]+):)?(?:(?<class>[^:.]+))(?:$|\.(?:(?<keys>[^=]+)=(?<values>""[^""]*""|'[^""]*'|[^,]+),?)+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public string ServerName { get; private set; }

        public string Namespace { get; private set; }

        public string ClassName { get; private set; }

        public IDictionary<string, object> KeyValues { get; private set; }

        public CimClass GetClass(CimSession session)
        {
            return session.GetClass(Namespace, ClassName);
        }

        public CimInstance Get(CimSession session)
        {
            var instance = GetInstanceID(session);
            return session.GetInstance(Namespace, instance);
        }

        public IInfrastructureObject GetInfrastructureObject(IInfrastructureObjectScope scope)
        {
            return scope.Mapper.Create(scope, this.Get(scope.CimSession));
        }

        /// <summary>
        /// Builds an instance holding only key values from the class schema, so each key name has
        /// to be a property of that class. GetInstance then fetches the full instance it
        /// identifies.
        /// </summary>
        private CimInstance GetInstanceID(CimSession session)
        {
            var res = new CimInstance(GetClass(session));
            foreach (var kvp in KeyValues)
            {
                res.CimInstanceProperties[kvp.Key].Value = kvp.Value;
            }

            return res;
        }

        /// <summary>
        /// Copies only properties flagged as keys, which is all a path needs; the server comes from
        /// the session's computer name.
        /// </summary>
        public HyperVObjectKey(IInfrastructureObject obj)
        {
            ClassName = obj.InnerCimInstance.CimSystemProperties.ClassName;
            Namespace = obj.InnerCimInstance.CimSystemProperties.Namespace;
            ServerName = obj.InfrastuctureObjectScope.CimSession.ComputerName;
            KeyValues = new Dictionary<string, object>();
            foreach (CimProperty x in obj.InnerCimInstance.CimInstanceProperties)
            {
                if (x.Flags.HasFlag(CimFlags.Key))
                {
                    KeyValues.Add(x.Name, x.Value);
                }
            }
        }

        /// <summary>
        /// An empty server is written as the local machine name; e.g. class Msvm_ComputerSystem in
        /// root/virtualization/v2 with key Name "abc" gives
        /// \\&lt;machine&gt;\root\virtualization\v2:Msvm_ComputerSystem.Name="abc".
        /// </summary>
        public override string ToString()
        {
            return String.Format(
                CultureInfo.InvariantCulture,
                @"\\{0}\{1}:{2}",
                string.IsNullOrEmpty(ServerName) ? Environment.MachineName : ServerName,
                Namespace.Replace("/", @"\"),
                GetRelativePath());
        }

        private string GetRelativePath()
        {
            StringBuilder builder = new StringBuilder(this.ClassName);
            // The separator is '.' before the first key and ',' before each later one; string
            // values are quoted and escaped, and other values are written with invariant
            // formatting.
            char ch = '.';
            foreach (var kvp in this.KeyValues)
            {
                builder.Append(ch);
                if (kvp.Value is string)
                {
                    builder.AppendFormat(CultureInfo.InvariantCulture, "{0}=\"{1}\"", kvp.Key, EscapeKeyValue((string)kvp.Value));
                }
                else
                {
                    builder.AppendFormat(CultureInfo.InvariantCulture, "{0}={1}", kvp.Key, kvp.Value);
                }

                ch = ',';
            }

            return builder.ToString();
        }

        public static HyperVObjectKey Parse(string value)
        {
            var match = _wmiObjectPathParser.Match(value);
            if (!match.Success)
            {
                throw new FormatException("object path is malformed");
            }

            string newServer = null;
            var serverGroup = match.Groups["server"];
            // A '.' server means the local machine and is stored as empty, the same as no server
            // at all.
            if (serverGroup.Success && !serverGroup.Value.Equals(".", StringComparison.OrdinalIgnoreCase))
            {
                newServer = serverGroup.Value;
            }
            else
            {
                newServer = string.Empty;
            }

            string newClassName = null;
            var namespaceGroup = match.Groups["namespace"];
            var newNamespace = namespaceGroup.Success ? NormalizeNamespaceDelimiters(namespaceGroup.Value) : string.Empty;
            var classGroup = match.Groups["class"];
            if (classGroup.Success)
            {
                newClassName = classGroup.Value;
                var keysGroup = match.Groups["keys"];
                var valuesGroup = match.Groups["values"];
                // Each key must pair with exactly one value; differing capture counts mean the
                // pairs cannot be aligned.
                if (keysGroup.Captures.Count != valuesGroup.Captures.Count)
                {
                    throw new FormatException("object path is malformed");
                }

                var newKeys = new Dictionary<string, object>();
                for (int i = 0; i < keysGroup.Captures.Count; ++i)
                {
                    string keyName = keysGroup.Captures[i].Value;
                    string valueString = valuesGroup.Captures[i].Value;
                    long longValue = 0;
                    // Bare numerals become long values while quoted text stays a string: Id=5
                    // stores 5L, but Id="5" fails TryParse because of the quotes and stores "5".
                    if (long.TryParse(valueString, out longValue))
                    {
                        newKeys.Add(keyName, longValue);
                    }
                    else
                    {
                        newKeys.Add(keyName, UnescapeKeyValue(valueString.Trim('"')));
                    }
                }

                return new HyperVObjectKey
                {
                    ServerName = newServer,
                    Namespace = newNamespace,
                    ClassName = newClassName,
                    KeyValues = newKeys
                };
            }
            else
            {
                throw new FormatException("object path is malformed");
            }
        }

        private static string NormalizeNamespaceDelimiters(string namespaceName)
        {
            if (!string.IsNullOrEmpty(namespaceName))
            {
                namespaceName = namespaceName.Replace('/', '\\');
            }

            return namespaceName;
        }

        /// <summary>
        /// Reverses EscapeKeyValue: escaped quotes are restored before doubled backslashes
        /// collapse, so a\"b\\c becomes a"b\c.
        /// </summary>
        private static string UnescapeKeyValue(string keyValue)
        {
            if (keyValue == null)
            {
                throw new ArgumentNullException("keyValue");
            }

            StringBuilder builder = new StringBuilder(keyValue);
            builder.Replace("\\\"", "\"");
            builder.Replace(@"\\", @"\");
            return builder.ToString();
        }

        /// <summary>
        /// Backslashes are doubled before quotes are prefixed, so the backslash added for a quote
        /// is not doubled again: a"b\c becomes a\"b\\c.
        /// </summary>
        private static string EscapeKeyValue(string keyValue)
        {
            if (keyValue == null)
            {
                throw new ArgumentNullException("keyValue");
            }

            StringBuilder builder = new StringBuilder(keyValue);
            builder.Replace(@"\", @"\\");
            builder.Replace("\"", "\\\"");
            return builder.ToString();
        }
    }
}

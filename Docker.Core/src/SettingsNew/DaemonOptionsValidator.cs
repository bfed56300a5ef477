/*
 * Validates a daemon.json string against a per-engine schema file and builds analytics properties
 * from it. The constructor reads the schema once, for Linux or Windows mode. The schema maps each
 * allowed option to a token whose JSON type is the required type and whose string content names
 * checks separated by '|'. Check parses the input and tests each option's name, type, key checks
 * and value checks, then compares the value against the administrator configuration when one is
 * loaded; it stops at the first error. TrackingProperties uses the same schema to pass values
 * through, count them or redact them, then flattens the result into a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net;

namespace Docker.Core.SettingsNew
{
    public partial class DaemonOptionsValidator
    {
        /// <summary>
        /// Parsed schema: keys are option names, and values are tokens that carry the required type
        /// and the check names.
        /// </summary>
        private readonly JObject _scheme;
        private readonly ContainerEngineMode _mode;
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;
        /// <summary>
        /// Throws DockerException for a mode other than Linux or Windows. Whatever File.ReadAllText
        /// or JObject.Parse throws for a missing or malformed schema file also propagates.
        /// </summary>
        public DaemonOptionsValidator(ContainerEngineMode mode, IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader)
        {
            var content = File.ReadAllText(FileName(mode));
            _mode = mode;
            _scheme = JObject.Parse(content);
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
        }

        private string FileName(ContainerEngineMode mode)
        {
            switch (mode)
            {
                case ContainerEngineMode.Linux:
                    return Paths.LinuxDaemonOptionsFile;
                case ContainerEngineMode.Windows:
                    return Paths.WindowsDaemonOptionsFile;
                default:
                    throw new DockerException("Invalid mode, must be Linux or Windows");
            }
        }

        /// <summary>
        /// Keys are JTokenType names of the schema token, and TypeError turns them into the
        /// expected-type phrase. A type not listed, such as Object or Float, falls back to "Type
        /// not valid".
        /// </summary>
        private readonly Dictionary<string, object> _typeMapping = new Dictionary<string, object>()
        {
            {"Boolean", "a boolean" },
            {"Array", "a string array" },
            {"Dictionary", "a dictionary" },
            {"Integer", "an integer" },
            {"String", "a string" }
        };

        public enum Severity
        {
            NoError,
            Warning,
            Error
        }

        /// <summary>
        /// Shared success result that every check returns when the value passes.
        /// </summary>
        public static (Severity, string) NoError = (Severity.NoError, "");

        
        /// <summary>
        /// Signature of every check. Key checks receive the option name and value checks receive
        /// one value as text; any result other than NoError stops validation.
        /// </summary>
        internal delegate (Severity, string) CheckDelegate(string value);

        /// <summary>
        /// Check everything: JSON syntax, presence of options in the schema, allowed types for these options
        /// and the values themselves using the two methods below.
        /// </summary>
        /// <param name="json">a daemon.json string</param>
        public (Severity, string) Check(string json)
        {
            try
            {
                return Check(JObject.Parse(json));
            }
            catch (JsonReaderException e)
            {
                // A parse error is reported by position, for example "Near 'dns' Line: 3, Column:
                // 5". The prefix is dropped when the reader has no path yet.
                var near = "";
                if (e.Path != "")
                {
                    near = $"Near '{e.Path}' ";
                }
                return (Severity.Error, $"{near}Line: {e.LineNumber}, Column: {e.LinePosition}");
            }
            catch (Exception e)
            {
                // Any other exception raised while checking becomes an Error carrying that
                // exception's message.
                return (Severity.Error, e.Message);
            }
        }

        /// <summary>
        /// This function will return a dictionary of daemon.json values that will be used for analytics (segment) tracking.
        /// Is sanitizes values if we dont want to send them (booleans and such are always fine)
        /// </summary>
        /// <param name="json">string representation of daemon.json</param>
        /// <returns></returns>
        public IDictionary<string, object> TrackingProperties(string json)
        {
            try
            {
                return TrackingProperties(JObject.Parse(json));
            }
            catch
            {
                // Any failure, in parsing or otherwise, gives null rather than an exception, so
                // callers must handle null.
                return null;
            }
        }

        enum IPType
        {
            Invalid,
            IPV4,
            IPV6
        }

        /// <summary>
        /// Returns a family only for text that IPAddress.TryParse accepts. IPv4 must also be
        /// written as four dotted parts, so a shorthand such as "127.1", which TryParse accepts, is
        /// Invalid.
        /// </summary>
        private static IPType CheckIP(string ip)
        {
            if (IPAddress.TryParse(ip, out var address))
            {
                switch (address.AddressFamily)
                {
                    case System.Net.Sockets.AddressFamily.InterNetwork:
                        if (ip.Split(new[] {"."}, StringSplitOptions.None).Count() == 4)
                        {
                            return IPType.IPV4;
                        }
                        return IPType.Invalid;
                    case System.Net.Sockets.AddressFamily.InterNetworkV6:
                        return IPType.IPV6;
                }
            }
            return IPType.Invalid;
        }

        private static string IpErrorMessage(string ip)
        {
            return $"\"{ip}\" is not a valid IP";
        }

        /// <summary>
        /// CheckIp accepts either family, while CheckIpv4 and CheckIpv6 below accept only one. All
        /// three report the same message.
        /// </summary>
        internal static (Severity, string) CheckIp(string ip)
        {
            if (CheckIP(ip) == IPType.Invalid)
            {
                return (Severity.Error, IpErrorMessage(ip));

            }
            return NoError;
        }

        internal static (Severity, string) CheckIpv4(string ip)
        {
            if (CheckIP(ip) != IPType.IPV4)
            { 
                return (Severity.Error, IpErrorMessage(ip));
            }
            return NoError;
        }

        internal static (Severity, string) CheckIpv6(string ip)
        {
            if (CheckIP(ip) != IPType.IPV6)
            {
                return (Severity.Error, IpErrorMessage(ip));
            }
            return NoError;
        }

        /// <summary>
        /// Accepts a bare IP or an IP with a port. The bracketed form "[::1]:2375" splits on "]:"
        /// into "[::1]" and "2375"; the port must lie in 0..65535, and stripping the leading
        /// bracket leaves "::1" to test.
        /// </summary>
        internal static (Severity, string) CheckIpWithPort(string ipWithPort)
        {
            var toTest = ipWithPort;
            var ipWithPortParts = toTest.Split(new[] { "]:" }, StringSplitOptions.None);
            if (ipWithPortParts.Length == 2)
            {
                if (!long.TryParse(ipWithPortParts[1], out var port1))
                { 
                    return (Severity.Error, IpErrorMessage(ipWithPort));
                }
                if (!toTest.StartsWith("[") || port1 < 0 || port1 > UInt16.MaxValue)
                {
                    return (Severity.Error, IpErrorMessage(ipWithPort));
                }

                
                toTest = ipWithPortParts[0].Substring(1); //1 is length of "["
            }
            else
            {
                var partsOfIpv4OrIpv6WithPort = toTest.Split(new[] { ":" }, StringSplitOptions.None);
                if (partsOfIpv4OrIpv6WithPort.Count() == 2)
                {
                    if (!long.TryParse(partsOfIpv4OrIpv6WithPort[1], out var _))
                    {
                        return (Severity.Error, IpErrorMessage(ipWithPort));
                    }
                    toTest = partsOfIpv4OrIpv6WithPort[0];
                }
            }
            var ipType = CheckIP(toTest);
            if (ipType == IPType.Invalid)
            {
                return (Severity.Error, IpErrorMessage(ipWithPort));
            }
            return NoError;
        }

        /// <summary>
        /// Accepts host or host:port with no scheme and no spaces. "registry.local:5000" passes,
        /// while "a:b:c" and "host:70000" fail. Without a colon the port stays 0, which is in
        /// range.
        /// </summary>
        internal static (Severity, string) CheckUrlWithoutProtocol(string url)
        {
            if (url.Contains("://"))
            {
                return (Severity.Error, $"Remove protocol from \"{url}\"");
            }

            if (url.Contains(" "))
            {
                return (Severity.Error, $"Url with invalid character : \"{url}\"");
            }

            var parts = url.Split(new[]{":"}, StringSplitOptions.None);

            var port = 0L;
            
            if (parts.Length > 2 || (parts.Length == 2 && !long.TryParse(parts[1], out port)) )
            {
                return (Severity.Error, $"Invalid url \"{url}\"");
            }

            if (port < 0 || port > UInt16.MaxValue)
            {
                return (Severity.Error, $"Invalid port in \"{url}\"");
            }

            return NoError;
        }

        /// <summary>
        /// For IPv6 only the address family and the mask range 0..128 are checked; host bits are
        /// not examined.
        /// </summary>
        private static (Severity, string) CheckRangeForIPV6(string ip, int maskSize)
        {
            if (CheckIP(ip) != IPType.IPV6)
            {
                return (Severity.Error, IpErrorMessage(ip));
            }

            if (maskSize < 0)
            {
                return (Severity.Error, $"Mask size must be at least 0");
            }

            if (maskSize > 128)
            {
                return (Severity.Error, $"Mask size cannot be more than 128");
            }
            return NoError;
        }

        private static (Severity, string) CheckRangeForIPV4(string ip, int maskSize)
        {
            if (CheckIP(ip) != IPType.IPV4)
            {
                return (Severity.Error, IpErrorMessage(ip));
            }
            if (maskSize < 0)
            {
                return (Severity.Error, $"Mask size must be at least 0");
            }
            if (maskSize > 32)
            {
                return (Severity.Error, $"Mask size cannot be more than 32");
            }

            // CheckIP has already confirmed four dotted parts, so indexes 0 to 3 exist.
            var ipv4AddressParts = ip.Split(new[] { "." }, StringSplitOptions.None);
            var ipv4AddressField0 = long.Parse(ipv4AddressParts[0]);
            var ipv4AddressField1 = long.Parse(ipv4AddressParts[1]);
            var ipv4AddressField2 = long.Parse(ipv4AddressParts[2]);
            var ipv4AddressField3 = long.Parse(ipv4AddressParts[3]);
            var numericIpAddress = 0L;
            numericIpAddress |= (ipv4AddressField0 * 256L + ipv4AddressField1) * 256L + ipv4AddressField2;
            numericIpAddress *= 256;
            numericIpAddress |= ipv4AddressField3;
            var mask = ((long)uint.MaxValue >> maskSize);

            if ((numericIpAddress & mask) != 0)
            {
                return (Severity.Error, $"Invalid range for \"{ip}\"");
            }
            return NoError;
        }

        private static (Severity, string) CheckRangeForIP(string ip, int maskSize)
        {
            // Four dotted parts select the IPv4 rules. Anything else, including invalid text, goes
            // to the IPv6 rules, which report it as an invalid IP.
            var ipv4AddressParts = ip.Split(new[] { "." }, StringSplitOptions.None);

            if (ipv4AddressParts.Length == 4)
            {
                return CheckRangeForIPV4(ip, maskSize);
            }
            return CheckRangeForIPV6(ip, maskSize);
        }

        private static (Severity, string) CheckCIDR(string cidr)
        {
            var parts = cidr.Split(new[] { "/" }, StringSplitOptions.None);
            if (parts.Length != 2)
            {
                return (Severity.Error, $"Invalid CIDR \"{cidr}\"");
            }
            if (!int.TryParse(parts[1], out var mask))
            {
                return (Severity.Error, $"Invalid Mask \"{cidr}\"");
            }

            return CheckRangeForIP(parts[0], mask);
        }

        /// <summary>
        /// A valid CIDR passes at once. Otherwise the value is treated as host[:port]: the host
        /// text itself is not validated, a single colon needs an integer port in 0..65535, and more
        /// than one colon fails. So a bare "::1" is rejected, while "fd00::/8" passes as a CIDR.
        /// </summary>
        internal static (Severity, string) CheckHostPortOrCIDR(string value)
        {
            var genericError = (Severity.Error, $"Must be host[:port] or CIDR");
            if (CheckCIDR(value).Item1 == Severity.NoError)
            {
                return NoError;
            }
            if (value.Contains("/") || value.Contains(" "))
            {
                return genericError;
            }
            var parts = value.Split(new[] { ":" }, StringSplitOptions.None);
            if (parts.Length == 2)
            {
                if (!int.TryParse(parts[1], out var port))
                {
                    return genericError;
                }
                if (port > UInt16.MaxValue)
                {
                    return genericError;
                }
                if (port < 0)
                {
                    return genericError;
                }
                    
            }
            else if (parts.Count() > 2)
            {
                return genericError;
            }
            return NoError;
        }

        /// <summary>
        /// Key check for schema entries marked not_implemented. It fails for any key, so such
        /// options are always rejected.
        /// </summary>
        private static (Severity, string) CheckNotImplemented(string key)
        {
            return (Severity.Error, $"Cannot be used in Docker Desktop");
        }

        /// <summary>
        /// Each schema string may name several checks joined by '|', e.g. "ip|not_implemented".
        /// Names known to the given table are collected in order and others are skipped, so key and
        /// value checks can both be parsed from the same strings.
        /// </summary>
        private static List<CheckDelegate> ParseChecks(IEnumerable<string> optionsArray, Dictionary<string, CheckDelegate> knownChecks)
        {
            List<CheckDelegate> parsedChecks = new List<CheckDelegate>();
            foreach (var s in optionsArray)
            {
                var checks = s.Split(new[] {"|"}, StringSplitOptions.RemoveEmptyEntries);
                foreach (var check in checks)
                {
                    if (knownChecks.Keys.Contains(check))
                    {
                        parsedChecks.Add(knownChecks[check]);
                    }
                }
            }
            return parsedChecks;
        }

        private static List<CheckDelegate> ParseKeyChecks(IEnumerable<string> optionsArray)
        {
            Dictionary<string, CheckDelegate> knownChecks = new Dictionary<string, CheckDelegate>()
            {
                { "not_implemented", CheckNotImplemented},
            };
            return ParseChecks(optionsArray, knownChecks);
        }

        internal static List<CheckDelegate> ParseValueChecks(IEnumerable<string> optionsArray)
        {
            Dictionary<string, CheckDelegate> knownChecks = new Dictionary<string, CheckDelegate>()
            {
                { "ip", CheckIp},
                { "ipv4", CheckIpv4},
                { "ipv6", CheckIpv6},
                { "ip:port", CheckIpWithPort},
                { "url_without_protocol", CheckUrlWithoutProtocol},
                { "cidr", CheckCIDR},
                { "host_port_or_cidr", CheckHostPortOrCIDR},
            };
            return ParseChecks(optionsArray, knownChecks);
        }

        /// <summary>
        /// Runs the checks in list order and returns the first failure; an empty list passes.
        /// </summary>
        private static (Severity, string) CheckValue(List<CheckDelegate> checks, string value)
        {
            foreach (var check in checks)
            {
                var (severity, message) = check(value);
                if (severity != Severity.NoError)
                {
                    return (severity, message);
                }
            }
            return NoError;
        }

        /// <summary>
        /// Produces text such as "dns" :  "x" is not a valid IP, with the key quoted.
        /// </summary>
        private static string FormattedError(string key, string message)
        {
            return $"\"{key}\" :  {message}";
        }

        /// <summary>
        /// The message names the type that the schema token expects, not the type the user
        /// supplied.
        /// </summary>
        private (Severity, string) TypeError(string option, JToken token)
        {
            var typeMessage = "Type not valid";
            try
            {
                var type = _typeMapping[token.Type.ToString()];
                typeMessage = $"Must be {type}";
            }
            catch
            {
                // We're ignoring exception because it's a missing key in dictionary caused something else that typeMappings
            }
            return (Severity.Error, FormattedError(option, typeMessage));
        }

        /// <summary>
        /// check JSON syntax, presence of options in the schema, allowed types, and if the option is configurable
        /// </summary>
        /// <param name="jObject">the unmarshalled daemon.json</param>
        /// <returns>an error if needed, else OK</returns>
        private (Severity, string) Check(JObject jObject)
        {
            // Loaded once for the whole object. Null means no administrator comparison is made.
            var enterpriseConfigurationFile = _enterpriseConfigurationFileLoader.Get();
            foreach (var element in jObject)
            {
                // Options are checked in the JSON's order, and the first problem is returned, so
                // later options are not examined.
                var token = _scheme[element.Key];
                if (token == null)
                {
                    return (Severity.Error, FormattedError(element.Key, "Invalid option"));
                }

                // Types must match exactly as JTokenTypes, so an integer where the schema holds a
                // float, or the reverse, is a type error.
                if (token.Type != element.Value.Type)
                {
                    return TypeError(element.Key, token);
                }

                // Every element of an array option must be a string, whatever the schema array
                // contains.
                if (token is JArray && element.Value.HasValues)
                {
                    foreach (var arrayElement in element.Value.Children())
                    {
                        if (arrayElement.Type != JTokenType.String)
                        {
                            return TypeError(element.Key, token);
                        }
                    }
                }
                // Check for constant options like "default-runtime" or value related checks
                List<CheckDelegate> keyChecks;
                List<CheckDelegate> valueChecks;
                // An array schema token supplies one check string per element; a scalar token
                // supplies its own text.
                if (token is JArray jArray)
                {
                    var optionsArray = jArray.Values<string>();
                    keyChecks = ParseKeyChecks(optionsArray);
                    valueChecks = ParseValueChecks(optionsArray);
                }
                else
                {
                    var optionsArray = new List<string>() {token.ToString()};
                    keyChecks = ParseKeyChecks(optionsArray);
                    valueChecks = ParseValueChecks(optionsArray);
                }
                {
                    // Key checks run on the option name itself, so a not_implemented entry rejects
                    // the option whatever its value.
                    var (result, message) = CheckValue(keyChecks, element.Key);
                    if (result != Severity.NoError)
                    {
                        return (result, FormattedError(element.Key, message));
                    }

                    // Values with children, such as arrays, are checked item by item. A scalar is
                    // checked as its text, e.g. a boolean as "True".
                    if (element.Value.HasValues)
                    {
                        foreach (var arrayElement in element.Value.Children())
                        {
                            var (severity, errorMessage) = CheckValue(valueChecks, arrayElement.ToString());
                            result = severity;
                            message = errorMessage;
                            if (result != Severity.NoError)
                            {
                                return (result, FormattedError(element.Key, message));
                            }
                        }
                    }
                    else
                    {
                        var (severity, errorMessage) = CheckValue(valueChecks, element.Value.ToString());
                        result = severity;
                        message = errorMessage;
                        if (result != Severity.NoError)
                        {
                            return (result, FormattedError(element.Key, message));
                        }
                    }
                }
                // Check if this is a configurable option
                if (enterpriseConfigurationFile != null)
                {
                    // Rebuilds the option as a one-key JSON object in the user's type. Booleans
                    // are lowercased because JToken.ToString gives "True", and other values are
                    // written as JSON text.
                    DaemonOptions daemonOption;
                    switch (element.Value.Type)
                    {
                        case JTokenType.String:
                            var updatedOption = element.Value.ToString(Formatting.None);
                            // Rebuilds a one-key JSON for the locked-option check. The string
                            // value is written as an escaped JSON string, quotes included.
                            daemonOption = new DaemonOptions($"{{\"{element.Key}\" : {updatedOption}}}");
                            
                            break;
                        case JTokenType.Boolean:
                            daemonOption = new DaemonOptions(
                                $"{{\"{element.Key}\" : {element.Value.ToString().ToLower()}}}");
                            break;
                        default:
                            daemonOption = new DaemonOptions($"{{\"{element.Key}\" : {element.Value.ToString()}}}");
                            break;
                    }
                    // VerifyDaemonOptions receives the mode and this one-key object. The user's
                    // value then counts as allowed only if daemonOption still holds the same value
                    // for the key afterwards.
                    enterpriseConfigurationFile.VerifyDaemonOptions(_mode, daemonOption);
                    bool isDifferent;
                    try
                    {
                        // use daemonOption object to make sure we have a json that mirror's the user's type ( bool, int , string)
                        var actual = daemonOption.GetKey(element.Key);

                        // has the user tried to change this key ?
                        isDifferent = actual.ToString() != element.Value.ToString();
                        
                    }
                    catch
                    {
                        // Key is not found
                        isDifferent = true;
                    }

                    // A changed value, or a key that could not be read back, rejects the option as
                    // locked.
                    if (isDifferent) {
                        return (Severity.Error, FormattedError(element.Key, "Locked by administrator"));
                    }
                }
            }
            return NoError;
        }

        /// <summary>
        /// The check named "redacted": any value is valid; the name marks options whose values are
        /// never sent to analytics.
        /// </summary>
        internal static (Severity, string) SanitizeValue(string value)
        {
            return NoError;
        }

        /// <summary>
        /// This function will generate a dictionary to be used with segment tracking
        /// </summary>
        /// <param name="jObject">unmarshalled daemon.json</param>
        /// <returns>returns the dictionary</returns>
        private IDictionary<string, object> TrackingProperties(JObject jObject)
        {
            // Unknown keys are recorded under daemon_unknown_keys. Each one overwrites the
            // previous one, so only the last unknown key remains.
            JObject sanitized = new JObject();
            foreach (var element in jObject)
            {
                var token = _scheme[element.Key];

                if (token == null)
                {
                    //keep track of invalid keys
                    sanitized["daemon_unknown_keys"] = element.Key;
                }
                else
                {
                    // Only the redacted check is looked for; schema entries without it are passed
                    // through unchanged.
                    Dictionary<string, CheckDelegate> knownChecks = new Dictionary<string, CheckDelegate>()
                    {
                        { "redacted", SanitizeValue},
                    };
                    List<CheckDelegate> checks; 
                    if (token is JArray jArray)
                    {
                        var optionsArray = jArray.Values<string>();
                        checks = ParseChecks(optionsArray, knownChecks);
                    }
                    else
                    {
                        checks = ParseChecks(new List<string>() {token.ToString()}, knownChecks);
                    }
                    
                    // Redacted values never leave as content: an array or object with items
                    // becomes its item count, an empty array becomes 0, and a scalar becomes
                    // "<REDACTED>".
                    if (checks.Count == 0)
                    {
                        sanitized[element.Key] = element.Value;
                    }
                    else if (element.Value.HasValues)
                    {
                        sanitized[element.Key] = element.Value.Count();
                    }
                    else if (element.Value is JArray)
                    {
                        sanitized[element.Key] = 0;
                    }
                    else
                    {
                        sanitized[element.Key] = "<REDACTED>";
                    }
                }
            }

            // Flattens to a dictionary with a daemon_ prefix. Integers become int and everything
            // else its text, so {"debug": true} gives daemon_debug = "True", and a redacted
            // two-item list gives 2.
            var ret = new Dictionary<string, object>();
            foreach (var element in sanitized)
            {
                if (element.Value.Type == JTokenType.Integer)
                {
                    // An integer outside the int range makes int.Parse throw, and the string
                    // overload then returns null.
                    ret[$"daemon_{element.Key}"] = int.Parse(element.Value.ToString());
                }
                else
                {
                    ret[$"daemon_{element.Key}"] = element.Value.ToString();
                }
            }

            return ret;
        }
    }
}

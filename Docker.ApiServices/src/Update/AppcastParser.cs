/*
 * Parses an RSS appcast, picks the release this user should get, and exposes that release's
 * version, build, date, highlights and installer URLs. The constructor does all parsing: it walks
 * rss, channel and item, lets FindItem choose between the first item and a second rollout item,
 * and caches that item's enclosure. The public getters read from those cached elements and return
 * null when no item was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Docker.ApiServices.Update
{
    public class AppcastParser
    {
        private const string SparkleNamespace = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        private const string DockerNamespace = "http://www.docker.com/docker-for-windows";

        private readonly XElement _channel;
        private readonly XElement _item;
        private readonly XElement _enclosure;

        private readonly string _userId;
        private readonly bool _acceptCanaryUpdate;
        private readonly bool _isPayingUser;
        private readonly string _installedVersion;
        public readonly string Highlights;

        /// <summary>
        /// Both version attributes are read in SparkleNamespace; a missing enclosure or attribute
        /// gives null, not an exception.
        /// </summary>
        public string BuildNumber => _enclosure?.Attribute(XName.Get("version", SparkleNamespace))?.Value;
        public string Version => _enclosure?.Attribute(XName.Get("shortVersionString", SparkleNamespace))?.Value;
        public string MinimumSystemVersion => _item?.Element(XName.Get("minimumSystemVersion", SparkleNamespace))?.Value;
        public string PubDate => _item?.Element(XName.Get("pubDate"))?.Value;

        private readonly Logger _logger = new Logger(typeof(AppcastParser));

        public AppcastParser(string xml, string installedVersion, bool acceptCanaryUpdate, bool isPayingUser, string userId)
        {
            _installedVersion = installedVersion;
            _acceptCanaryUpdate = acceptCanaryUpdate;
            _isPayingUser = isPayingUser;
            _userId = userId;

            // XDocument.Parse throws on malformed XML, while a document lacking rss or channel
            // just leaves the item and enclosure null.
            _channel = XDocument.Parse(xml).Element("rss")?.Element("channel");
            var items = _channel?.Elements("item");
            _item = FindItem(items);
            _enclosure = _item?.Element("enclosure");

            // Version-specific highlights win: with installed version "1.2.3" it looks for a
            // highlights-from-1-2-3 element first, then plain highlights. installedVersion must
            // not be null, or Sanitize throws.
            Highlights = _item?.Element(XName.Get("highlights-from-" + Sanitize(installedVersion)))?.Value ??
                         _item?.Element(XName.Get("highlights"))?.Value;
        }

        private string Sanitize(string installedVersion)
        {
            return installedVersion.Replace('.', '-');
        }

        private XElement FindItem(IEnumerable<XElement> items)
        {
            if (items != null && items.Count() > 0)
            {
                //Check if in rollout group
                if (items.Count() > 1)
                {
                    // The rollout decision uses the first item's short version, and the second
                    // item's visibility defaults to 100 when missing or not an integer, which
                    // admits everyone. Items beyond the second are never considered.
                    var version = items.ElementAt(0).Element("enclosure")?.Attribute(XName.Get("shortVersionString", SparkleNamespace))?.Value;
                    var rolloutItem = items.ElementAt(1);
                    var rolloutVisibility = int.TryParse(rolloutItem?.Element("visibility")?.Value, out int r) ? r : 100;
                    if (InRolloutGroup(version, rolloutVisibility))
                    {
                        _logger.Info($"Updater in rollout group with visibility {rolloutVisibility}");
                        return items.ElementAt(1);
                    }

                    _logger.Info("Updater not in rollout group");
                }

                return items.ElementAt(0);
            }

            return null;
        }

        private bool InRolloutGroup(string releasedVersion, int rolloutVisibility)
        {
            // Canary opt-in or full visibility admits everyone; otherwise a paying user stays on
            // the first item.
            if (_acceptCanaryUpdate || rolloutVisibility >= 100 ) return true;
            if(_isPayingUser) return false;

            // Make sure that users don't downgrade if we limit them
            try
            {
                // An unparsable or null version on either side falls through to the hash bucket
                // below.
                var installed = new Version(_installedVersion);
                var released = new Version(releasedVersion);
                if (installed > released) return true;
            }
            catch
            {
                // ignored
            }

            // The bucket is the CRC32 of the ASCII version plus user id, modulo 100, so a user
            // keeps the same answer for a given version. If the CRC were 1234567, the bucket is 67
            // and the user is in only when visibility is above 67.
            var crc = new Crc32();
            var bytes = Encoding.ASCII.GetBytes(releasedVersion + _userId);
            var bucket = crc.Get(bytes) % 100;
            return bucket < rolloutVisibility;
        }

        public string Installer(string fromVersion)
        {
            return Url(Enclosure(fromVersion));
        }

        private XElement Enclosure(string fromVersion)
        {
            var deltas = _item?.Element(XName.Get("deltas", SparkleNamespace))?.Elements("enclosure");
            // A delta enclosure whose deltaFrom equals fromVersion is preferred, else the full
            // enclosure; two matching deltas make SingleOrDefault throw.
            return deltas?.SingleOrDefault(x => x.Attribute(XName.Get("deltaFrom", SparkleNamespace)).Value == fromVersion) ?? _enclosure;
        }

        public string FullInstallerUrl => Url(_enclosure);

        private static string Url(XElement element)
        {
            // The url attribute in DockerNamespace wins over the unqualified one; null if neither
            // exists.
            return element?.Attribute(XName.Get("url", DockerNamespace))?.Value ?? element?.Attribute("url")?.Value;
        }
    }
}

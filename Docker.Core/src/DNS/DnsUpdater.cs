/*
 * Keeps a block of Docker host names in the Windows hosts file in step with the local IP address,
 * and strips it again. UpdateHosts asks the injected finder for an address, reads the hosts file,
 * and lets PatchSystemHosts compute the new lines. It writes them back as UTF-8 only when that
 * result is non-null. RevertHosts reads the same file, removes the block through RevertSystemHosts
 * and writes the result back. The block is found by whole-line marker matches: the first start
 * marker and the last end marker.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

using Docker.Core.IpAddress;

namespace Docker.Core.DNS
{
    using System.Collections.Generic;
    using System.Linq;

    public class DnsUpdater : IDnsUpdater
    {
        /// <summary>
        /// Markers must match whole lines exactly, and a block counts only when the last end marker
        /// comes after the first start marker.
        /// </summary>
        private const string StartMarker = "# Added by Docker Desktop";
        private const string EndMarker = "# End of section";
        private const string HostDockerInternal = "host.docker.internal";
        private const string GatewayDockerInternal = "gateway.docker.internal";

        private readonly ILocalIpAddressFinder _localIpAddressFinder;

        public DnsUpdater(ILocalIpAddressFinder localIpAddressFinder)
        {
            _localIpAddressFinder = localIpAddressFinder;
        }

        /// <inheritdoc />
        public bool UpdateHosts()
        {
            string ip = _localIpAddressFinder.FindLocalIpAddress();
            return PatchSystemHosts(ip);
        }

        /// <inheritdoc />
        public void RevertHosts()
        {
            SystemHosts(out var path, out var systemHosts);
            var patched = RevertSystemHosts(systemHosts);

            if (patched != null)
            {
                File.WriteAllLines(path, patched, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Returns null when nothing needs changing: no stray entries were cleaned and the block
        /// already equals Bindings line for line. If only cleaning was needed, it returns the
        /// cleaned lines. Otherwise it keeps every line that is not a binding, a host or gateway
        /// entry, or the legacy marker, and appends a fresh block at the end.
        /// </summary>
        public string[] PatchSystemHosts(string[] systemHosts, string mainIpAddress)
        {
            var cleaned = CleanSystemHosts(systemHosts);
            if (cleaned != null)
            {
                systemHosts = cleaned;
            }

            string[] bindings = Bindings(mainIpAddress);

            var start = Array.IndexOf(systemHosts, StartMarker);
            var end = Array.LastIndexOf(systemHosts, EndMarker);

            if (start > -1 && end > -1 && end > start)
            {
                // Section already up to date
                var content = systemHosts.Skip(start).Take(end - start + 1).ToArray();
                // Ordinal element-by-element comparison of the current block, markers included,
                // with the expected lines; a changed IP makes it differ and forces a rebuild.
                if (((IStructuralEquatable)bindings).Equals(content, StringComparer.Ordinal))
                {
                    return cleaned;
                }
            }

            var res = new List<string>();
            for (int i = 0; i < systemHosts.Length; ++i)
            {
                string line = systemHosts[i];

                // Host and gateway entries are dropped wherever they sit, so the rebuilt file
                // holds one block, at the end, even if the old block was in the middle.
                if (Array.IndexOf(bindings, line) == -1
                    && !line.EndsWith(HostDockerInternal)
                    && !line.EndsWith(GatewayDockerInternal)
                    && line != "# Added by Docker for Windows")
                {
                    // Keep this line
                    res.Add(line);
                }
            }

            res.AddRange(bindings);
            return res.ToArray();
        }

        /// <summary>
        /// Inside a valid block, keeps only lines that neither start with '#' nor end with
        /// .docker.internal, so markers and bindings go while foreign entries survive. Lines
        /// outside the block are untouched, and without a valid block the input array itself is
        /// returned.
        /// </summary>
        public string[] RevertSystemHosts(string[] systemHosts)
        {
            var startIdx = Array.IndexOf(systemHosts, StartMarker);
            var endIdx = Array.LastIndexOf(systemHosts, EndMarker);

            if (startIdx > -1 && endIdx > startIdx)
            {
                // Remove and patch
                return systemHosts
                    .Where((line, i) => i < startIdx || i > endIdx || (!line.StartsWith("#") && !line.EndsWith(".docker.internal")))
                    .ToArray();
            }

            return systemHosts;
        }

        private static string[] Bindings(string mainIpAddress) =>
            new[]
            {
                StartMarker,
                mainIpAddress + " host.docker.internal",
                mainIpAddress + " gateway.docker.internal",
                "# To allow the same kube context to work on the host and the container:",
                "127.0.0.1 kubernetes.docker.internal",
                EndMarker,
            };

        private string[] CleanSystemHosts(string[] systemHosts)
        {
            // remove existing Docker entries outside of the Docker section
            var start = Array.IndexOf(systemHosts, StartMarker);
            var end = Array.LastIndexOf(systemHosts, EndMarker);

            var content = new List<string>();
            for (int i = 0; i < systemHosts.Length; ++i)
            {
                string line = systemHosts[i];

                var hasDockerSection = start > -1 && end > -1 && end > start;
                var isWithinDockerSection = i >= start && i <= end;
                var containsKeyHHostnames = line.EndsWith(HostDockerInternal) ||
                                            line.EndsWith(GatewayDockerInternal);

                if (!hasDockerSection || isWithinDockerSection || !containsKeyHHostnames)
                {
                    content.Add(line);
                }
            }

            if (systemHosts.Length == content.Count)
            {
                return null;
            }

            return content.ToArray();
        }

        private bool PatchSystemHosts(string mainIpAddress)
        {
            SystemHosts(out var path, out var systemHosts);
            var patched = PatchSystemHosts(systemHosts, mainIpAddress);

            if (patched != null)
            {
                File.WriteAllLines(path, patched, Encoding.UTF8);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Falls back to C:\WINDOWS when windir is unset or empty. A missing file reads as an empty
        /// array, so patching then writes a file holding only the block.
        /// </summary>
        private static void SystemHosts(out string systemHostsPath, out string[] systemHosts)
        {
            var windir = Environment.GetEnvironmentVariable("windir");

            if (string.IsNullOrEmpty(windir))
            {
                windir = @"C:\WINDOWS";
            }

            systemHostsPath = Path.Combine(windir, "System32", "drivers", "etc", "hosts");
            systemHosts = File.Exists(systemHostsPath) ? File.ReadAllLines(systemHostsPath, Encoding.UTF8) : Array.Empty<string>();
        }
    }
}

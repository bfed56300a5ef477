/*
 * Keeps the Windows hosts file and a separate host IP file matched to the host's current local IP
 * address. UpdateHosts gets the address, compares it with _lastIp, writes or deletes the IP file,
 * then calls the private PatchSystemHosts overload, which reads the hosts file, picks binding
 * lines by edition and passes both to the public array-based overload. That overload strips stale
 * entries and appends a marker-delimited block, returning null when nothing needs writing.
 */
namespace Docker.Backend
{
    using System;
    using System.IO;
    using System.Linq;

    using Core;
    using Core.IpAddress;

    public class DnsUpdater : IDnsUpdater
    {
         private readonly ILocalIpAddressFinder _localIpAddressFinder;

         private readonly IEdition _edition;

         /// <summary>
         /// Both markers are in every binding array, so the block is recognised, compared and
         /// replaced as a whole.
         /// </summary>
         private const string StartMarker = "# Added by Docker Desktop";

         private const string EndMarker = "# End of section";

         private const string HostDockerInternal = "host.docker.internal";

         private const string GatewayDockerInternal = "gateway.docker.internal";

         // Currently detected default IP used for `host.docker.internal`
         private string _lastIp = "<undefined>";

         public DnsUpdater(ILocalIpAddressFinder localIpAddressFinder, IEdition edition)
         {
             this._localIpAddressFinder = localIpAddressFinder;
             this._edition = edition;
         }

         // Try to find the current internal IP used to reach the host
         // and update system and wsl configuration
         // Should be called in the initial setup and each time the network changes
         public bool UpdateHosts()
         {
            var ip = this._localIpAddressFinder.FindLocalIpAddress();

            // An unchanged address leaves the hosts file alone and returns false. The sentinel
            // start value of _lastIp makes the first call fall through.
            if (this._lastIp == ip)
            {
                // Make sure the file exists, since it has been introduced in a later version
                if (!File.Exists(Paths.HostInternalIpAddressFile) && !string.IsNullOrEmpty(ip))
                {
                    File.WriteAllText(Paths.HostInternalIpAddressFile, ip);
                }

                return false;
            }

            if (string.IsNullOrEmpty(ip))
            {
                // A null or empty address removes the IP file; File.Delete does not throw when it
                // is already absent.
                File.Delete(Paths.HostInternalIpAddressFile);
            }
            else
            {
                File.WriteAllText(Paths.HostInternalIpAddressFile, ip);
            }

            // Set before patching, so if writing the hosts file throws, the next call with the
            // same address returns early.
            this._lastIp = ip;
            return this.PatchSystemHosts(ip);
         }

         public static string[] CommunityBindings(string mainIpAddress)
         {
            return new[]
            {
                StartMarker,
                mainIpAddress + " " + HostDockerInternal,
                mainIpAddress + " " + GatewayDockerInternal,
                "# To allow the same kube context to work on the host and the container:",
                "127.0.0.1 kubernetes.docker.internal",
                EndMarker
            };
         }

         /// <summary>
         /// Leaves out the host and gateway names, so patching still strips them from the file.
         /// </summary>
         public static string[] EnterpriseBindings()
         {
            return new[]
                       {
                           StartMarker,
                           "# To allow the same kube context to work on the host and the container:",
                           "127.0.0.1 kubernetes.docker.internal",
                           EndMarker
                       };
         }
             
         private string[] CleanSystemHosts(string[] systemHosts)
         {
            var startIndex = Array.IndexOf(systemHosts, StartMarker);
            var endIndex = Array.LastIndexOf(systemHosts, EndMarker);

            var newSystemHosts = new System.Collections.Generic.List<string>();
            for (var i = 0; i < systemHosts.Length; i++)
            {
               var entry = systemHosts[i];
               if (startIndex <= -1 || endIndex <= -1 || endIndex <= startIndex ||
                     (
                        (i >= startIndex && i <= endIndex) ||
                        (!(entry.EndsWith(HostDockerInternal) || entry.EndsWith(GatewayDockerInternal)))))
               {
                  newSystemHosts.Add(entry);
               }
            }

            // Return null if systemHosts did not contain our entries
            return systemHosts.Length == newSystemHosts.Count
                ? null
                : newSystemHosts.ToArray();
         }

         public string[] PatchSystemHosts(string[] systemHosts, string[] bindings)
         {
            // If an entry exists, it may be outdated, remove it before continuing
            var cleanedSystemHosts = this.CleanSystemHosts(systemHosts);
            if (cleanedSystemHosts != null)
            {
               systemHosts = cleanedSystemHosts;
            }

            var startIndex = Array.IndexOf(systemHosts, StartMarker);
            var endIndex = Array.LastIndexOf(systemHosts, EndMarker);

            if (startIndex > -1 && endIndex > -1 && endIndex > startIndex)
            {
               // The slice includes both markers: start 3 and end 8 give six lines.
               var patch = systemHosts.Skip(startIndex).Take(endIndex - startIndex + 1).ToArray();
               // Plain Equals on arrays compares references; this view with an ordinal comparer
               // compares length and each element.
               System.Collections.IStructuralEquatable equatableBindings = bindings;
               // A match returns the cleaned array, which is non-null only if stray lines were
               // dropped, so only then is the file written.
               if (equatableBindings.Equals(patch, StringComparer.Ordinal))
               {
                  // Nothing to do
                  return cleanedSystemHosts;
               }
            }

            // Replace the section between StartMarker and EndMarker by what is in current[]
            // or append those lines at the end
            var newSystemHosts = new System.Collections.Generic.List<string>();
            for (var i = 0; i < systemHosts.Length; i++)
            {
               var entry = systemHosts[i];
               if (Array.IndexOf(bindings, entry) == -1 &&
                   !entry.EndsWith(HostDockerInternal) && !entry.EndsWith(GatewayDockerInternal)
                   // Remove the old marker if it exists
                   && entry != "# Added by Docker for Windows")
               {
                  newSystemHosts.Add(entry);
               }
            }

            // Appended last, so a block found mid-file moves to the end.
            newSystemHosts.AddRange(bindings);
            return newSystemHosts.ToArray();
         }

         private bool PatchSystemHosts(string mainIpAddress)
         {
            var winDir = Environment.GetEnvironmentVariable("windir");
            if (winDir.Length == 0)
            {
               winDir = @"C:\WINDOWS";
            }

            var hostsFilePath = Path.Combine(winDir, @"System32", "drivers", "etc", "hosts");
            // A missing hosts file reads as empty, so the patched result is just the bindings.
            var systemHosts = File.Exists(hostsFilePath)
                                ? File.ReadAllLines(hostsFilePath, System.Text.Encoding.UTF8)
                                : new string[0];
            var bindings = CommunityBindings(mainIpAddress);
            
            if (this._edition.IsEnterprise())
            {
                bindings = EnterpriseBindings();
            }

            var newSystemHosts = this.PatchSystemHosts(systemHosts, bindings);
            // Null means the file already matches; otherwise it is overwritten as UTF-8 and true
            // is returned.
            if (newSystemHosts != null)
            {
               File.WriteAllLines(hostsFilePath, newSystemHosts, System.Text.Encoding.UTF8);
               return true;
            }

            return false;
         }
    }
}

using System;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.UpdateDownloader;

namespace Docker.ApiServices.Update
{
    public partial class CheckForUpdates
    {
        /// <summary>
        /// Decides on the feed's item for this user: OsNotSupported when this Windows build is below
        /// the item's minimum, UpToDate when its build is not newer than ours (unless the version
        /// check is off or the update is forced), UpdateAvailable otherwise, with the download
        /// started in the background when asked. The time an update was first seen is kept in the
        /// settings until the next up-to-date answer.
        /// </summary>
        internal Task<Update> UpdateAsync(string xml, bool interactive, UpdateOptions opts)
        {
            var installedBuild = _version.BuildNumber.ToString();
            var parser = new AppcastParser(xml, $"{_version.Major}.{_version.Minor}.{_version.Patch}", _channel.IsPublicPreview, _features.HasPaidSupport(), _tracking.Id);

            if (!IsSupportedOs(parser.MinimumSystemVersion, new WindowsOsInfo().BuildNumber))
            {
                _logger.Info($"Update {parser.Version} needs Windows build {parser.MinimumSystemVersion}");
                return Task.FromResult(new Update(Status.OsNotSupported));
            }

            var available = parser.BuildNumber != null && (opts.DisableVersionCheck || new BuildComparer().IsVersionSuperior(installedBuild, parser.BuildNumber));
            if (opts.ForceUpdate.HasValue)
            {
                available = opts.ForceUpdate.Value && parser.BuildNumber != null;
            }

            if (!available)
            {
                _settingsLoader.SaveChanges(s => s.UpdateAvailableTime = 0);
                return Task.FromResult(new Update(Status.UpToDate));
            }

            _logger.Info($"Update available: {parser.Version} ({parser.BuildNumber}){(interactive ? ", on request" : "")}");
            _settingsLoader.SaveChanges(s =>
            {
                if (s.UpdateAvailableTime == 0)
                {
                    s.UpdateAvailableTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                }
            });
            if (opts.BackgroundDownload)
            {
                _backgroundTranfer.StartDownload(parser.Installer(installedBuild), parser.FullInstallerUrl, parser.Version, parser.BuildNumber, parser.Highlights);
            }
            return Task.FromResult(new Update(Status.UpdateAvailable, parser.Version, parser.BuildNumber, parser.PubDate, parser.Highlights));
        }

        /// <summary>
        /// The minimum is a build number, alone or last in a dotted version ("10.0.19041").
        /// Anything that does not parse passes.
        /// </summary>
        internal static bool IsSupportedOs(string minimumSystemVersion, string osBuild)
        {
            var minimum = minimumSystemVersion?.Substring(minimumSystemVersion.LastIndexOf('.') + 1);
            return !int.TryParse(minimum, out var required) || !int.TryParse(osBuild, out var actual) || actual >= required;
        }
    }
}

/*
 * For enterprise editions only, checks each listed version pack's manifest and collects the
 * problems into one string, which is empty when there are none. A pack whose format version is too
 * recent or whose revision is too old adds one line of text. Startup treats any non-empty result
 * as fatal.
 */
using Docker.ApiServices.VersionPacks;
using Docker.Core;
using Docker.Core.VersionPacks;

namespace Docker
{
    public class VersionPacksChecker
    {
        private readonly IEdition _edition;
        private readonly IVersionPacksHelper _versionPacksHelper;

        public VersionPacksChecker(IEdition edition, IVersionPacksHelper versionPacksHelper)
        {
            _edition = edition;
            _versionPacksHelper = versionPacksHelper;
        }

        public string CheckVersionPacks()
        {
            // In non-enterprise, there is always a default version pack
            // (the one embedded in Desktop), so no need to check.
            if (!_edition.IsEnterprise())
            {
                return "";
            }

            var versionPacks = _versionPacksHelper.ListVersionPacks();
            // An enterprise install with no packs is an error on its own, and this message is
            // returned without checking anything else.
            if (versionPacks.Count == 0)
            {
                return "No version pack found. Please contact your administrator.";
            }

            var errors = "";
            foreach (var versionPack in versionPacks)
            {
                // Any status other than the two tested below adds no error.
                var status = VersionPackInstallState.CompareManifest(versionPack.Manifest);

                if (status == VersionPackInstallStatus.TooRecentFormatVersion)
                {
                    errors = AddError(errors,
                        $"Version pack '{versionPack.Manifest.Label}' (format version {versionPack.Manifest.FormatVersion}) is not supported. " +
                        "You need to upgrade Docker Desktop to be able to use this version pack.");
                }

                if (status == VersionPackInstallStatus.OlderRevision)
                {
                    errors = AddError(errors,
                        $"Version pack '{versionPack.Manifest.Label}' (format version {versionPack.Manifest.FormatVersion}) is too old. " +
                        "You must install a more recent revision of the version pack.");
                }
            }

            return errors;
        }

        /// <summary>
        /// Joins messages with CRLF, so two errors give "A\r\nB", while a single error has no
        /// separator.
        /// </summary>
        private string AddError(string errors, string error)
        {
            if (errors != "")
            {
                errors += "\r\n";
            }

            return errors + error;
        }
    }
}

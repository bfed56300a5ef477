/*
 * Validates a license file by running an external checker executable, but only when the edition
 * reports enterprise. On exit code zero the checker's standard output is parsed as License JSON;
 * otherwise that output becomes the error text. The parsed license is kept in a field read by
 * LicenseExpiration, so a successful CheckLicense must come first.
 */
using System;
using System.Diagnostics;
using Docker.Core.Di;
using Docker.Core.Licensing;
using Newtonsoft.Json;

namespace Docker.Core
{
    public class LicenseCheckResult
    {
        public LicenseCheckResult(License license, string error)
        {
            License = license;
            Error = error;
        }

        public License License { get; }
        public string Error { get; }

        /// <summary>
        /// An empty error counts as success, so the non-enterprise path yields Success with a null
        /// License.
        /// </summary>
        public bool Success => string.IsNullOrEmpty(Error);
    }

    public class Enterprise : IEnterprise
    {
        private readonly IEdition _edition;
        private readonly ILogger _log = new Logger(typeof(Enterprise));
        private License _license;

        public Enterprise(IEdition edition)
        {
            _edition = edition;
        }

        public bool IsActivated => _edition.IsEnterprise();

        public DateTimeOffset LicenseExpiration => _license.Expiration;

        public LicenseCheckResult CheckLicense(string filename)
        {
            if (IsActivated)
            {
                _log.Info("checking license file " + filename);

                var processStartInfo = new ProcessStartInfo
                {
                    FileName = Paths.LicenseCheckerExecutablePath,
                    Arguments = '"' + filename?.Replace("\"", "\\\"") + '"',
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                var process = new Process { StartInfo = processStartInfo };
                process.Start();
                // Output is read to the end before WaitForExit so a full pipe cannot block the
                // child from exiting.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    return new LicenseCheckResult(null, output);
                }

                // Only reached on exit code zero, so a failed check leaves any earlier license in
                // place.
                _license = JsonConvert.DeserializeObject<License>(output);
                return new LicenseCheckResult(_license, "");
            }

            return new LicenseCheckResult(null, "");
        }
    }
}

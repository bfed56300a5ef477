/*
 * Builds a PEM certificate bundle from the AuthRoot, Root and CertificateAuthority stores of both
 * the current user and the local machine, and writes it to the LinuxKit CA certificates file.
 * Write runs the collection on a thread-pool task and blocks for the result, creates the target
 * directory, and writes the text. It then moves a legacy pki folder from roaming application data
 * to the settings-dependent PKI folder, but only when the old folder exists and the new one does
 * not. Migration errors are logged as warnings and not rethrown.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Docker.Core;

namespace Docker.Engines
{
    public class CABundleProvider : ICABundleProvider
    {
        private readonly IDynamicPaths _dynamicPaths;
        private readonly ILogger _logger = new Logger(typeof(CABundleProvider));

        public CABundleProvider(IDynamicPaths dynamicPaths)
        {
            _dynamicPaths = dynamicPaths;
        }

        public void Write(Settings settings)
        {
            // Task.Run plus GetResult makes Write synchronous, and GetResult rethrows the task's
            // original exception; if reading a store throws, the bundle file is not written.
            var task = Task.Run(() => CreateCaCertsBundleFile());
            var content = task.GetAwaiter().GetResult();
            // CreateDirectory does nothing when the folder already exists, so repeated calls
            // simply overwrite the file.
            Directory.CreateDirectory(Path.GetDirectoryName(Paths.LinuxKitCaCertificatesFile));
            File.WriteAllText(Paths.LinuxKitCaCertificatesFile, content);

            // Runs only after the bundle is written, and catches its own errors, so a failed
            // migration cannot undo or block the bundle.
            MigrateLegacyPkiIfExists(settings);
        }

        /// <summary>
        /// Each certificate is exported as DER, base64-encoded with line breaks every 76
        /// characters, and wrapped in BEGIN/END markers separated by \n; an empty collection yields
        /// an empty string.
        /// </summary>
        private string CreateCaCertsBundleFile()
        {
            _logger.Info("Generating CA Cert Bundle");
            var certs = FindAllTrustedCa();
            var sw = new StringWriter();
            var enuCerts = certs.GetEnumerator();
            while (enuCerts.MoveNext())
            {
                var current = enuCerts.Current;
                sw.Write("-----BEGIN CERTIFICATE-----\n");
                sw.Write(Convert.ToBase64String(current.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks));
                sw.Write("\n-----END CERTIFICATE-----\n");
            }

            _logger.Info("CA Cert Bundle Generated");
            return sw.ToString();
        }

        /// <summary>
        /// Stores are read current user first, then local machine; because duplicates are skipped,
        /// a certificate keeps the position where it was first found.
        /// </summary>
        private static X509Certificate2Collection FindAllTrustedCa()
        {
            var certificates = new X509Certificate2Collection();
            FillCertificates(certificates, StoreLocation.CurrentUser, StoreName.AuthRoot);
            FillCertificates(certificates, StoreLocation.CurrentUser, StoreName.Root);
            FillCertificates(certificates, StoreLocation.CurrentUser, StoreName.CertificateAuthority);
            FillCertificates(certificates, StoreLocation.LocalMachine, StoreName.AuthRoot);
            FillCertificates(certificates, StoreLocation.LocalMachine, StoreName.Root);
            FillCertificates(certificates, StoreLocation.LocalMachine, StoreName.CertificateAuthority);
            return certificates;
        }

        private static void FillCertificates(X509Certificate2Collection result, StoreLocation location, StoreName name)
        {
            // Open sits outside the try, so an Open failure propagates without Close; after a
            // successful Open, finally releases the store even if enumeration throws.
            var store = new X509Store(name, location);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                var enumerator = store.Certificates.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var cert = enumerator.Current;
                    // Contains uses certificate equality, so a certificate present in several
                    // stores appears only once in the bundle.
                    if (!result.Contains(cert))
                    {
                        result.Add(cert);
                    }
                }
            }
            finally
            {
                store.Close();
            }
        }

        private void MigrateLegacyPkiIfExists(Settings settings)
        {
            var legacyPkiDirectory = Paths.FullPath(Paths.LocalRoamingApplicationData, "pki");

            try
            {
                var pkiDirectory = _dynamicPaths.GetPkiFolder(settings);

                // An existing new folder is never overwritten; if the move fails, for example
                // across volumes or on a locked file, control lands in the catch below.
                if (Directory.Exists(legacyPkiDirectory) && !Directory.Exists(pkiDirectory))
                {
                    _logger.Info($"Migrating existing PKI from {legacyPkiDirectory} to {pkiDirectory}");
                    Directory.Move(legacyPkiDirectory, pkiDirectory);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including from GetPkiFolder, is only logged, and the legacy folder
                // stays where it was.
                _logger.Warning($"Error while migrating PKI from {legacyPkiDirectory} : {ex.Message}");
                _logger.Warning("PKI not migrated, will reissue new cluster certificates");
            }
        }
    }
}

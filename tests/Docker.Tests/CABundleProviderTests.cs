/*
 * Adds one certificate to both the current user's Root and intermediate CA stores, has the
 * provider write its bundle, and parses the PEM file back to DER. Every block must end with the
 * end marker. Exactly one block must match the certificate's raw bytes, so a certificate found in
 * both stores is written once.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Docker.Core;
using Docker.Engines;
using Xunit;

namespace Docker.Tests
{
    public class CABundleProviderTests
    {
        /// <summary>
        /// A self-signed certificate, CN=gui-test.
        /// </summary>
        private const string Certificate =
            "MIICBDCCAW2gAwIBAgIUDmrdKiRk3C0+SWGasbi5myB0E/4wDQYJKoZIhvcNAQELBQAwEzERMA8GA1UEAwwIZ3VpLXRlc3QwIBcNMjYxMjEzMTA1MDQ1WhgPMjEyNjExMTkxMDUwNDVaMBMxETAPBgNVBAMMCGd1aS10ZXN0MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDJEQoY3M49zAa4sHWGACGhy/DEiK5dgFBx42ub9/T14O2RMBAk1RMZqdJssnKNIj/9XuKTAW1M+bnRuQDJWD6HRyXnFjlJ0L3UnquZYho/8Ek+bkENNgq3uStc7RygpgBrKhe16EJLwEsDsEoeJq7oYuudpmTNsvoqxSADmnBWawIDAQABo1MwUTAdBgNVHQ4EFgQUygn38uUzVuDf/jwk8O0JNEcBc20wHwYDVR0jBBgwFoAUygn38uUzVuDf/jwk8O0JNEcBc20wDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOBgQAUPrkqAeuH0V4SwWtl/dsMdR9bESb+ReFc5UDeSkMxFk45gsUzTtzEkg47U5Ptqbigc2R/aoUvmGlkSyCxH79JT4Yc7xyoxsGO4cnI4p49RSGjqT3SVLxXm5TBaWgzmiLlejbEPLCETs5WsEXJCA5vvSVS5CwUoxhzlqQz06txHg==";

        [Fact]
        public void TheBundleHoldsEachTrustedCertificateOnceInPem()
        {
            var certificate = new X509Certificate2(Convert.FromBase64String(Certificate));
            foreach (var name in new[] { StoreName.Root, StoreName.CertificateAuthority })
            {
                var store = new X509Store(name, StoreLocation.CurrentUser);
                // ReadWrite is needed for Add; the store is closed after each add.
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
                store.Close();
            }

            new CABundleProvider(new Fake<IDynamicPaths>().Object).Write(new Settings());

            var pem = File.ReadAllText(Paths.LinuxKitCaCertificatesFile);
            // Splitting on the begin marker removes it, and RemoveEmptyEntries drops the empty
            // piece before the first block.
            var blocks = pem.Split(new[] { "-----BEGIN CERTIFICATE-----\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.All(blocks, block => Assert.EndsWith("\n-----END CERTIFICATE-----\n", block));
            // Once the end marker is removed, only base64 and newlines remain, and
            // FromBase64String skips the newlines as white space.
            var ders = blocks.Select(block => Convert.FromBase64String(block.Replace("-----END CERTIFICATE-----", ""))).ToList();
            // Single with a predicate fails on zero matches as well as on two or more.
            Assert.Single(ders, der => der.SequenceEqual(certificate.RawData));
        }
    }
}

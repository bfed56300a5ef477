using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.Installer
{
    /// <summary>
    /// Options for signature verification using WinVerifyTrust
    /// </summary>
    public class SignatureVerificationOptions
    {
        /// <summary>Expected certificate thumbprint (hex string, case-insensitive)</summary>
        public string ExpectedCertificateThumbprint { get; set; }
        
        /// <summary>Patterns/strings to exclude from verification (filename, relative path, extension)</summary>
        public List<string> ExcludedPatterns { get; set; } = new List<string>();
    }

    /// <summary>
    /// Result of signature verification for a single file
    /// </summary>
    public class SignatureVerificationResult
    {
        public bool IsSigned { get; set; }
        public string CertificateThumbprint { get; set; }
        public string ErrorMessage { get; set; }
        public uint ErrorCode { get; set; }
    }

    /// <summary>
    /// Result of bulk signature verification
    /// </summary>
    public class BulkSignatureVerificationResult
    {
        public bool IsValid { get; set; }
        public int TotalFiles { get; set; }
        public int PassedFiles { get; set; }
        public List<string> FailedFiles { get; set; } = new List<string>();
        public List<string> UnsignedFiles { get; set; } = new List<string>();
    }

    /// <summary>
    /// Checks for Authenticode signatures of a file with support for bulk directory verification
    /// </summary>
    public class AuthenticodeSignatureChecker
    {
        /// <summary>
        /// Hex certificate thumbprint. Every comparison below ignores case, so the letter case here
        /// does not matter.
        /// </summary>
        public const string DockerThumbprint = "B6BD29272B07AD4D0F1322A739499D67CA3BAC3F";
        // https://docs.microsoft.com/en-us/windows/win32/api/wintrust/ns-wintrust-wintrust_data#wtd_ui_none
        private const uint WTD_UI_NONE = 0x00000002;
        /// <summary>
        /// No revocation checking is requested from WinVerifyTrust.
        /// </summary>
        private const uint WTD_REVOKE_NONE = 0x00000020;
        private const uint WTD_CHOICE_FILE = 1;
        /// <summary>
        /// The verify action leaves state in hWVTStateData. The finally block releases it with a
        /// close call.
        /// </summary>
        private const uint WTD_STATEACTION_VERIFY = 0x00000001;

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Handled separately only to give a clearer message. Any other nonzero result also marks
        /// the file as not signed.
        /// </summary>
        private const uint TRUST_E_NOSIGNATURE = 0x800B0100;

        /// <summary>
        /// Gets default excluded patterns (binaries, metadata, bundled JS/scripts)
        /// </summary>
        public static List<string> GetDefaultExcludedPatterns()
        {
            // Entries starting with "." match the file extension exactly. Other entries match a
            // relative path segment on path boundaries, or the exact file name (see IsExcluded).
            // Matched files are never checked.
            return new List<string>
            {
                ".vhdx", ".png", ".bin",
                ".json", ".digest",
                ".pdb",
                ".gitignore",
                ".tar", ".pak",
                ".zip",
                ".iobj", ".config", ".ipdb", ".txt", ".html", ".asar", ".rtf", ".sha256",
                ".iso", ".map", ".dat", ".forge-meta",
                ".icns", ".ico", ".exp", ".lib", ".toml",
                "dist\\OSS-LICENSES", "resources\\kernel", "bin\\docker", "bin\\docker-compose",
                ".vbs",
                ".js", ".wsf"
            };
        }

        /// <summary>
        /// Verifies a single file signature using WinVerifyTrust
        /// </summary>
        /// <param name="filePath">Path to the file to verify</param>
        /// <param name="options">Verification options</param>
        /// <returns>Verification result</returns>
        public static SignatureVerificationResult VerifyFileSignature(string filePath, SignatureVerificationOptions options = null)
        {
            // A missing file throws instead of returning unsigned. In bulk mode the exception is
            // caught and the file is listed in FailedFiles.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("File not found", filePath);
            }

            // Null options means no thumbprint is pinned.
            options = options ?? new SignatureVerificationOptions();
            
            var result = WinVerifyTrust(filePath, options);
            
            // Check certificate thumbprint if expecting a specific certificate
            if (result.IsSigned && !string.IsNullOrEmpty(options.ExpectedCertificateThumbprint))
            {
                // A signed file whose thumbprint could not be read has a null thumbprint, so it
                // fails here whenever a thumbprint is expected.
                if (!string.Equals(result.CertificateThumbprint, options.ExpectedCertificateThumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    result.IsSigned = false;
                    result.ErrorMessage = $"Certificate thumbprint mismatch. Expected: {options.ExpectedCertificateThumbprint}, Got: {result.CertificateThumbprint}";
                }
            }
            
            return result;
        }

        /// <summary>
        /// Verifies all files in a directory (recursively) using parallel processing
        /// </summary>
        /// <param name="directoryPath">Directory to verify</param>
        /// <param name="expectedCertificateThumbprint">Expected certificate thumbprint</param>
        /// <param name="options">Verification options including excluded patterns</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Bulk verification result</returns>
        public static async Task<BulkSignatureVerificationResult> VerifyDirectoryAsync(
            string directoryPath,
            string expectedCertificateThumbprint,
            SignatureVerificationOptions options = null,
            CancellationToken cancellationToken = default)
        {
            options = options ?? new SignatureVerificationOptions();
            // This changes the caller's options object, and a null argument clears any thumbprint
            // it already held.
            options.ExpectedCertificateThumbprint = expectedCertificateThumbprint;

            // Set default excluded patterns if not specified
            if (options.ExcludedPatterns == null || options.ExcludedPatterns.Count == 0)
            {
                // An empty list is replaced by the defaults, so passing an empty list cannot turn
                // exclusions off.
                options.ExcludedPatterns = GetDefaultExcludedPatterns();
            }

            if (!Directory.Exists(directoryPath))
            {
                throw new DirectoryNotFoundException($"Directory not found: {directoryPath}");
            }

            var result = new BulkSignatureVerificationResult();

            // Enumerate all files recursively with deterministic ordering
            var allFiles = Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories)
                .OrderBy(f => f)
                .ToList();

            // Filter out excluded files and directories first
            var filesToVerify = allFiles.Where(filePath => !IsExcluded(filePath, directoryPath, options.ExcludedPatterns)).ToList();
            
            // TotalFiles counts only the files left after exclusion.
            result.TotalFiles = filesToVerify.Count;

            if (filesToVerify.Count == 0)
            {
                // With nothing left to check, the directory counts as valid.
                result.IsValid = true;
                return result;
            }

            // The result's counters and lists are not thread-safe. Every update from the parallel
            // body goes through this lock.
            object lockObject = new object();

            // Use ParallelOptions to control parallelism
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount,
                CancellationToken = cancellationToken
            };

            // Verify filtered files in parallel
            await Task.Run(() =>
            {
                // Files finish in any order. FailedFiles and UnsignedFiles follow completion
                // order, not the sorted enumeration.
                Parallel.ForEach(filesToVerify, parallelOptions, filePath =>
                {
                    // This sits outside the try, so cancellation ends the whole run instead of
                    // being counted as a failed file.
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        var verificationResult = VerifyFileSignature(filePath, options);

                        lock (lockObject)
                        {
                            var relativePath = GetRelativePath(filePath, directoryPath);
                            
                            if (verificationResult.IsSigned)
                            {
                                // Check if certificate thumbprint matches (if specified)
                                if (string.IsNullOrEmpty(expectedCertificateThumbprint) ||
                                    string.Equals(verificationResult.CertificateThumbprint, expectedCertificateThumbprint, StringComparison.OrdinalIgnoreCase))
                                {
                                    result.PassedFiles++;
                                }
                                else
                                {
                                    result.FailedFiles.Add(relativePath);
                                }
                            }
                            else
                            {
                                // This also receives files whose thumbprint did not match, because
                                // VerifyFileSignature clears IsSigned on a mismatch.
                                result.UnsignedFiles.Add(relativePath);
                            }
                        }
                    }
                    catch
                    {
                        // Fail-safe: mark file as failed if verification throws unexpected exception
                        lock (lockObject)
                        {
                            var relativePath = GetRelativePath(filePath, directoryPath);
                            // Any exception for one file, such as a path or IO error, marks only
                            // that file as failed. The rest of the run goes on.
                            result.FailedFiles.Add(relativePath);
                        }
                    }
                });
            }, cancellationToken).ConfigureAwait(false);

            // Valid only when every file that was not excluded passed.
            result.IsValid = result.FailedFiles.Count == 0 && result.UnsignedFiles.Count == 0;
            return result;
        }


        /// <summary>
        /// Internal method: Verifies file using WinVerifyTrust API
        /// </summary>
        private static SignatureVerificationResult WinVerifyTrust(string filePath, SignatureVerificationOptions options)
        {
            // Create WINTRUST_FILE_INFO structure
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                pcwszFilePath = filePath,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };

            // Create WINTRUST_DATA structure
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO))),
                dwStateAction = WTD_STATEACTION_VERIFY,
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = IntPtr.Zero,
                dwProvFlags = 0,
                dwUIContext = 0
            };

            // Copies the managed struct into the fresh unmanaged buffer. fDeleteOld is false
            // because the buffer holds nothing to free yet.
            Marshal.StructureToPtr(fileInfo, data.pFile, false);

            try
            {
                // Call WinVerifyTrust
                uint result = WinVerifyTrust(
                    IntPtr.Zero,
                    WINTRUST_ACTION_GENERIC_VERIFY_V2,
                    ref data
                );

                // Zero means WinVerifyTrust verified the signature under the generic verify
                // policy.
                if (result == 0) // ERROR_SUCCESS
                {
                    // Signature is valid, extract certificate thumbprint
                    var certInfo = GetCertificateInfo(filePath);
                    // The thumbprint comes from a second, separate read. If that read fails, the
                    // file still counts as signed but its thumbprint is null.
                    return new SignatureVerificationResult
                    {
                        IsSigned = true,
                        CertificateThumbprint = certInfo.Item1 ? certInfo.Item2 : null,
                        ErrorCode = 0,
                        ErrorMessage = certInfo.Item1 ? null : "Signature valid but certificate info unavailable"
                    };
                }
                else if (result == TRUST_E_NOSIGNATURE)
                {
                    return new SignatureVerificationResult
                    {
                        IsSigned = false,
                        CertificateThumbprint = null,
                        ErrorCode = result,
                        ErrorMessage = "File is not signed"
                    };
                }
                else
                {
                    return new SignatureVerificationResult
                    {
                        IsSigned = false,
                        CertificateThumbprint = null,
                        ErrorCode = result,
                        ErrorMessage = $"WinVerifyTrust failed with error code: 0x{result:X8}"
                    };
                }
            }
            finally
            {
                // Clean up
                if (data.hWVTStateData != IntPtr.Zero)
                {
                    // Same struct shape as the verify call, with the close action and the returned
                    // state handle, so the native side frees what verify allocated.
                    var closeData = new WINTRUST_DATA
                    {
                        cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                        pPolicyCallbackData = IntPtr.Zero,
                        pSIPClientData = IntPtr.Zero,
                        dwUIChoice = WTD_UI_NONE,
                        fdwRevocationChecks = WTD_REVOKE_NONE,
                        dwUnionChoice = WTD_CHOICE_FILE,
                        pFile = IntPtr.Zero,
                        dwStateAction = 2, // WTD_STATEACTION_CLOSE
                        hWVTStateData = data.hWVTStateData,
                        pwszURLReference = IntPtr.Zero,
                        dwProvFlags = 0,
                        dwUIContext = 0
                    };
                    
                    WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref closeData);
                }
                
                // Free the memory allocated for the file info structure
                Marshal.FreeHGlobal(data.pFile);
            }
        }

        /// <summary>
        /// Gets certificate information from a signed file
        /// </summary>
        private static (bool, string) GetCertificateInfo(string filePath)
        {
            try
            {
                // This reads the signer certificate from the embedded signature without validating
                // it. Trust was already decided by WinVerifyTrust.
                var cert = X509Certificate.CreateFromSignedFile(filePath);
                if (cert != null)
                {
                    using (var cert2 = new X509Certificate2(cert))
                    {
                        return (true, cert2.Thumbprint);
                    }
                }
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // File might not be signed - handled by caller
            }
            catch (Exception)
            {
                // Ignore certificate retrieval errors
            }

            // Every failure path ends here. Callers read false as "thumbprint unknown", not as
            // "unsigned".
            return (false, (string)null);
        }

        /// <summary>
        /// Checks if file path is excluded based on patterns
        /// </summary>
        private static bool IsExcluded(string filePath, string basePath, List<string> excludedPatterns)
        {
            var relativePath = GetRelativePath(filePath, basePath);
            var fileName = Path.GetFileName(filePath);
            var extension = Path.GetExtension(filePath);
            
            // Normalize path separators to backslash for consistent matching
            var normalizedPath = relativePath.Replace('/', Path.DirectorySeparatorChar);
            
            // Exclude temporary files used by installer updates
            // temp folder path example: 
            // Windows_10_and_11_x64/temp/tmp-delete-__Docker_Desktop_installer.exe.1.1019751-0
            if (normalizedPath.IndexOf("tmp-delete", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (excludedPatterns == null || excludedPatterns.Count == 0) return false;

            foreach (var pattern in excludedPatterns)
            {
                // An empty pattern would otherwise match every path at index 0.
                if (string.IsNullOrEmpty(pattern)) continue;

                // Extension-based pattern <=> extension match
                if (pattern.StartsWith(".", StringComparison.OrdinalIgnoreCase))
                {
                    // GetExtension returns only the last extension. "a.tar.gz" has ".gz", so
                    // ".tar" does not exclude it.
                    if (string.Equals(pattern, extension, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    continue;
                }

                // Directory pattern as case-insensitive substring of normalized relative path
                // The match must be at a path boundary to avoid false matches (e.g., "docker" won't match "my-docker-app")
                // Path boundary examples:
                // "componentsVM/docker" ✓ matches (preceded by / or at start, followed by / or .)
                // "mydocker" ✗ doesn't match (preceded by letter "y")
                // "docker.exe" ✓ matches (followed by dot)
                var indexOf = normalizedPath.IndexOf(pattern.Replace('/', Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
                // Only the first occurrence is tested. Example: "bin\docker" in
                // "resources\bin\docker.exe" is at index 10, after '\' and before '.', so the file
                // is excluded. In "bin\docker-compose.exe" it is followed by '-', so only the
                // "bin\docker-compose" entry excludes that file.
                if (indexOf >= 0)
                {
                    // Check if match is at a path boundary
                    int matchEnd = indexOf + pattern.Replace('/', Path.DirectorySeparatorChar).Length;
                    bool isStartBoundary = indexOf == 0 || normalizedPath[indexOf - 1] == Path.DirectorySeparatorChar;
                    bool isEndBoundary = matchEnd >= normalizedPath.Length || 
                                        normalizedPath[matchEnd] == Path.DirectorySeparatorChar || 
                                        normalizedPath[matchEnd] == '.';
                    
                    if (isStartBoundary && isEndBoundary)
                    {
                        return true;
                    }
                }

                // Plain file name pattern matches exact file name
                if (string.Equals(pattern, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets relative path from full path and base path
        /// </summary>
        private static string GetRelativePath(string fullPath, string basePath)
        {
            var uri = new Uri(Path.GetFullPath(fullPath));
            // The trailing separator is required. Without it, MakeRelativeUri treats the last
            // folder as a file: base "C:\app" and file "C:\app\x.dll" would give "app/x.dll"
            // instead of "x.dll".
            var baseUri = new Uri(Path.GetFullPath(basePath) + Path.DirectorySeparatorChar);
            var relativeUri = baseUri.MakeRelativeUri(uri);
            // MakeRelativeUri percent-escapes characters such as spaces, so the result is
            // unescaped and returned with backslashes.
            return Uri.UnescapeDataString(relativeUri.ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        #region Native Structs and Imports

        /// <summary>
        /// Contains the file path in the WINTRUST_DATA structure
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            /// <summary>
            /// With CharSet.Unicode this marshals as a UTF-16 pointer, matching the wide-character
            /// API.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Contains parameter information for the WinVerifyTrust function
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            /// <summary>
            /// Field order and sizes must match the native layout. cbStruct tells the native side
            /// how large the struct is.
            /// </summary>
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        /// <summary>
        /// Calls the WinVerifyTrust function
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint WinVerifyTrust(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            ref WINTRUST_DATA pWVTData
        );

        #endregion
    }
}

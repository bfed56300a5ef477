/*
 * Drives the Windows BITS service to download one update installer in the background, finding its
 * job by display name on every use instead of keeping a handle. StartDownload creates the job and
 * writes update metadata to Paths.UpdateJson. Callers then poll CurrentState and, once it reports
 * DownloadComplete, call Complete to get the local file path and the optional fallback URL.
 * CancelCurrentJob drops both the job and the metadata file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Docker.Core.Backend;
using Docker.Core.Logging;
using Newtonsoft.Json;
using WindowsBits;

namespace Docker.Core.UpdateDownloader
{
    /// <summary>
    /// Simplified job state for callers; Idle covers having no job as well as a cancelled or
    /// suspended one.
    /// </summary>
    public enum BackgroundTransferState
    {
        Idle,
        DownloadInProgress,
        DownloadComplete,
        DownloadError,
    }
    
    public class BackgroundTransfer
    {
        private readonly ILogger _logger = new Logger(typeof(BackgroundTransfer));
        private const string BitsJobDisplayName = "Docker Desktop Update";
        /// <summary>
        /// A lazy iterator that fetches each job with one Next call as the caller enumerates, so
        /// FirstOrDefault stops once a match is found.
        /// </summary>
        private IEnumerable<IBackgroundCopyJob> GetCurrentCopyJobs()
        {
            var copyManager = new BackgroundCopyManager5_0Class() as IBackgroundCopyManager;
            copyManager.EnumJobs(0, out var jobs);
            jobs.GetCount(out var jobCount);
            for (uint i = 0; i < jobCount; i++)
            {
                var ignore = 0u;
                jobs.Next(1, out var job, ref ignore);
                yield return job;
            }
        }

        private IBackgroundCopyJob GetDockerDesktopUpdateJob()
        {
            // Takes the first download job with the fixed display name, or null when there is
            // none.
            return GetCurrentCopyJobs().Where(j => j.Type() == BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD && j.DisplayName() == BitsJobDisplayName).FirstOrDefault();
        }

        public BackgroundTransferState CurrentState
        {
            get
            {
                // The job is looked up afresh on every read, and having no job means Idle.
                var job = GetDockerDesktopUpdateJob();
                if (job == null)
                {
                    return BackgroundTransferState.Idle;
                }
                else
                {
                    _logger.Info($"Found job {job.DisplayName()} with state {job.State()}");
                    switch (job.State())
                    {
                        case BG_JOB_STATE.BG_JOB_STATE_QUEUED:
                        case BG_JOB_STATE.BG_JOB_STATE_CONNECTING:
                        case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING:
                            return BackgroundTransferState.DownloadInProgress;
                        // A job in transient error is logged and still reported as in progress,
                        // because it stays in place.
                        case BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR:
                            job.GetError(out var transientError);
                            if (transientError != null)
                            {
                                transientError.GetErrorDescription(1033, out var errorText);
                                _logger.Info($"Job is in transient error: {errorText}");
                            }
                            return BackgroundTransferState.DownloadInProgress;
                        // Reading the state cancels a suspended job as a side effect, then reports
                        // Idle.
                        case BG_JOB_STATE.BG_JOB_STATE_SUSPENDED:
                            job.Cancel();
                            return BackgroundTransferState.Idle;
                        // A permanent error is logged with its description and reported as
                        // DownloadError; the job is left as it is.
                        case BG_JOB_STATE.BG_JOB_STATE_ERROR:
                            job.GetError(out var error);
                            if (error != null)
                            {
                                error.GetErrorDescription(1033, out var errorText);
                                _logger.Info($"Job is in error: {errorText}");
                            }
                            return BackgroundTransferState.DownloadError;
                        // Transferred counts as complete even before Complete acknowledges the
                        // job.
                        case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:
                        case BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED:
                            return BackgroundTransferState.DownloadComplete;
                        case BG_JOB_STATE.BG_JOB_STATE_CANCELLED:
                            return BackgroundTransferState.Idle;
                        default:
                            throw new InvalidOperationException($"Unrecognized BITS job state {job.State()}");
                    }
                }
            }
        }

        public void StartDownload(string url, string fallbackUrl, string version, string buildNumber, string highlights)
        {
            // An existing job with this name, whatever its state, makes this throw.
            if (GetDockerDesktopUpdateJob() != null)
            {
                throw new InvalidOperationException("There is already a Docker Desktop Update job");
            }
            var copyManager = new BackgroundCopyManager5_0Class() as IBackgroundCopyManager;
            copyManager.CreateJob(BitsJobDisplayName, BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out GUID jobId, out IBackgroundCopyJob job);
            job.SetPriority(BG_JOB_PRIORITY.BG_JOB_PRIORITY_FOREGROUND);
            var jobHttpOptions = job as IBackgroundCopyJobHttpOptions;
            jobHttpOptions.SetCustomHeaders("User-Agent: DockerDesktop\r\n");
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Docker Desktop Installer");
            Directory.CreateDirectory(dir);
            // The file name comes from the URL's hash code; a hash of -12345 gives
            // update--12345.exe.
            string localName = string.Format("update-{0}.exe", url.GetHashCode());
            job.AddFile(url, Path.Combine(dir, localName));

            // Must run before the metadata is written because it also deletes Paths.UpdateJson; it
            // keeps only the file the new job will write.
            DoCleanup(dir, localName);

            var attributes = new Dictionary<string, string>
            {
                ["version"] = version,
                ["buildNumber"] = buildNumber,
                ["highlights"] = highlights
            };

            // The fallback URL is stored only when it is set and differs from the main URL;
            // otherwise Complete returns null for it.
            if (fallbackUrl != null && fallbackUrl != url)
            {
                attributes["fallbackUrl"] = fallbackUrl;
            }

            File.WriteAllText(Paths.UpdateJson, JsonConvert.SerializeObject(attributes));
            // BITS creates jobs suspended, so the transfer starts only here, after the file and
            // metadata are in place.
            job.Resume();
        }

        /// <summary>
        /// Deletes every other file in the installer folder, then the metadata file. A file that
        /// can't be deleted is logged and skipped. A failure to list the folder is logged and also
        /// skips the metadata deletion.
        /// </summary>
        private void DoCleanup(string parentDir, string localName)
        {
            try
            {
                foreach (string path in Directory.EnumerateFiles(parentDir))
                {
                    if (Path.GetFileName(path) != localName)
                    {
                        try
                        {
                            File.Delete(path);
                        }
                        catch (Exception e)
                        {
                            _logger.Warning("Failed to delete file " + path + ": " + e.Message);
                        }
                    }
                }
                
                DeleteUpdateJson();
            }
            catch (Exception e)
            {
                _logger.Warning("Failed to enumerate file in " + parentDir + ": " + e.Message);
            }
        }

        /// <summary>
        /// A transferred job is acknowledged with BITS Complete, which makes the local file
        /// available, while an already acknowledged job passes straight through. Returns the file
        /// path and the stored fallback URL.
        /// </summary>
        public (string, string) Complete()
        {
            var job = GetDockerDesktopUpdateJob();
            if (job == null)
            {
                throw new InvalidOperationException("Cannot find the background download job");
            }
            
            if (job.State() == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
            {
                try
                {
                    // A failed acknowledgement cancels the job and rethrows the original
                    // exception.
                    job.Complete();
                }
                catch (Exception e)
                {
                    _logger.Error("Update failed "+e.Message);
                    job.Cancel();
                    throw;
                }
            }

            // Any state other than acknowledged throws. For error states the BITS error text is
            // added to the message; otherwise that part is empty.
            if (job.State() != BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED)
            {
                string errorDescription = null;
                if (job.State() == BG_JOB_STATE.BG_JOB_STATE_ERROR || job.State() == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR)
                {
                    job.GetError(out var error);
                    if (error != null)
                    {
                        error.GetErrorDescription(1033, out errorDescription);
                    }
                }
                throw new InvalidOperationException($"Job is supposed to be Acknowledged. Actual state is {job.State()}. Error is {errorDescription}");
            }

            // Reads the metadata StartDownload wrote. A missing file throws, and a missing
            // fallbackUrl key leaves the returned URL null.
            var updateFields = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Paths.UpdateJson));
            updateFields.TryGetValue("fallbackUrl", out var fallbackUrl);

            return (job.FirstFileLocalPath(), fallbackUrl);
        }

        public void CancelCurrentJob()
        {
            _logger.Info("Cancel current background transfer job");
            GetDockerDesktopUpdateJob()?.Cancel();
            DeleteUpdateJson();
        }

        private void DeleteUpdateJson()
        {
            // File.Delete does not throw for a file that doesn't exist, so only other failures are
            // logged.
            try
            {
                File.Delete(Paths.UpdateJson);
            }
            catch (Exception e)
            {
                _logger.Error("Deleting update.json: " + e.Message);
            }
        }
    }
    
    /// <summary>
    /// Turns COM getters that return their values through out parameters into plain return values.
    /// </summary>
    static internal class ComExtensions
    {
        public static string DisplayName(this IBackgroundCopyJob job)
        {
            job.GetDisplayName(out var name);
            return name;
        }
        
        public static BG_JOB_TYPE Type(this IBackgroundCopyJob job)
        {
            // Calls the COM job's GetType with an out parameter, not object.GetType.
            job.GetType(out var type);
            return type;
        }
        
        public static BG_JOB_STATE State(this IBackgroundCopyJob job)
        {
            job.GetState(out var state);
            return state;
        }
        
        /// <summary>
        /// Reads only the job's first file; StartDownload adds exactly one.
        /// </summary>
        public static string FirstFileLocalPath(this IBackgroundCopyJob job)
        {
            job.EnumFiles(out var files);
            var ignore = 0u;
            files.Next(1, out var f, ref ignore);
            f.GetLocalName(out var path);
            return path;
        }
    }
}

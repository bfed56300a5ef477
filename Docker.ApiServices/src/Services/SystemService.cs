/*
 * Reports disk usage for a path: free space on the drive whose root matches the path's first three
 * characters, and the recursive total of file sizes under the path, both truncated to whole MiB.
 * GetDiskUsage fills FreeMiB before UsedMiB, so an invalid path throws before any directory is
 * walked.
 */
using System;
using System.IO;

namespace Docker.ApiServices.Services
{
    public class SystemService : ISystemService
    {
        private const Int64 OneMiB = 1048576;

        public SystemService()
        {
        }

        public SystemFileSize GetDiskUsage(string path) => new SystemFileSize
        {
            Path = path,
            FreeMiB = BytesToMiB(GetFreeSize(path)),
            UsedMiB = BytesToMiB(GetUsedSize(path))
        };

        /// <summary>
        /// Sums the file lengths in this directory, then recurses into each subdirectory; files of
        /// 1, 2 and 3 bytes spread over two levels give 6.
        /// </summary>
        private long GetUsedSize(DirectoryInfo directory)
        {
            Int64 size = 0;

            // Add file sizes
            FileInfo[] files = directory.GetFiles();

            foreach (FileInfo file in files)
            {
                size += GetUsedSize(file);
            }

            // Add subdirectory sizes
            DirectoryInfo[] directories = directory.GetDirectories();

            foreach (DirectoryInfo subDirectory in directories)
            {
                size += GetUsedSize(subDirectory);
            }

            return size;
        }

        private long GetUsedSize(FileInfo file)
        {
            return file.Length;
        }

        /// <summary>
        /// Returns 0 for a path that is neither an existing directory nor an existing file, so a
        /// missing path reports 0 MiB used.
        /// </summary>
        private long GetUsedSize(string path)
        {
            if (Directory.Exists(path))
            {
                return GetUsedSize(new DirectoryInfo(path));
            }
            else if (File.Exists(path))
            {
                return GetUsedSize(new FileInfo(path));
            }
            return 0;
        }

        private long GetFreeSize(string path)
        {
            // It can't be at all sane or helpful to validate much more than this, but try to avoid ANRs
            if (path.Length < 3)
            {
                throw new PathValidationException(path);
            }

            // A drive root such as C:\ is three characters long; c:\data gives c:\, which matches
            // the drive name C:\ because the comparison ignores case.
            var pathRoot = path.Substring(0,3);

            foreach (var drive in DriveInfo.GetDrives())
            {
                // Drives that are not ready are skipped, so a matching drive that is not ready
                // also ends in the exception below.
                if (drive.IsReady && string.Equals(drive.Name, pathRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return drive.AvailableFreeSpace;
                }
            }

            throw new PathValidationException(path);
        }


        /// <summary>
        /// Integer division truncates: 1,572,864 bytes (1.5 MiB) gives 1, and anything under
        /// 1,048,576 gives 0.
        /// </summary>
        public static int BytesToMiB(Int64 bytes) => (int)(bytes / (OneMiB));
    }

    /// <summary>
    /// Thrown by GetFreeSize for paths shorter than three characters or with no ready matching
    /// drive; ToString gives a message that includes the path.
    /// </summary>
    public class PathValidationException : Exception
    {
        public PathValidationException(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public override string ToString()
        {
            return $"Invalid path: {Path}";
        }
    }
}

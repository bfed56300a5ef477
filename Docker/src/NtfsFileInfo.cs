using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Docker.Core
{
    /// <summary>
    /// An open handle on an NTFS file or directory, for file system controls that the .NET file
    /// classes lack.
    /// </summary>
    public sealed class NtfsFileInfo : IDisposable
    {
        private const uint FsctlSetCompression = 0x9C040;
        private const uint FileFlagBackupSemantics = 0x02000000;
        private const uint GenericReadWrite = 0xC0000000;

        private readonly SafeFileHandle _handle;

        private NtfsFileInfo(SafeFileHandle handle)
        {
            _handle = handle;
        }

        /// <summary>
        /// Directories can be opened only with backup semantics.
        /// </summary>
        public static NtfsFileInfo ForDirectory(string path)
        {
            var handle = CreateFile(path, GenericReadWrite, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileFlagBackupSemantics, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                throw new Win32Exception();
            }

            return new NtfsFileInfo(handle);
        }

        /// <summary>
        /// Clears the compressed attribute (COMPRESSION_FORMAT_NONE), so files created in a
        /// directory afterwards are stored uncompressed.
        /// </summary>
        public void Uncompress()
        {
            short format = 0;
            if (!DeviceIoControl(_handle, FsctlSetCompression, ref format, sizeof(short), IntPtr.Zero, 0, out _, IntPtr.Zero))
            {
                throw new Win32Exception();
            }
        }

        public void Dispose()
        {
            _handle.Dispose();
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string name, uint access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint code, ref short input, int inputSize, IntPtr output, int outputSize, out int returned, IntPtr overlapped);
    }
}

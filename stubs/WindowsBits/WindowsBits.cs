// Stand-in for the WindowsBits interop library, written from the callers: the COM declarations of
// the Background Intelligent Transfer Service that the update download uses, with the service's
// interface and class ids. Each interface declares its methods in vtable order up to the last one
// called; slots not called take plain pointers. Creating the manager needs the Windows service.
using System;
using System.Runtime.InteropServices;

namespace WindowsBits
{
    public enum BG_JOB_TYPE
    {
        BG_JOB_TYPE_DOWNLOAD = 0,
        BG_JOB_TYPE_UPLOAD = 1,
        BG_JOB_TYPE_UPLOAD_REPLY = 2,
    }

    public enum BG_JOB_STATE
    {
        BG_JOB_STATE_QUEUED = 0,
        BG_JOB_STATE_CONNECTING = 1,
        BG_JOB_STATE_TRANSFERRING = 2,
        BG_JOB_STATE_SUSPENDED = 3,
        BG_JOB_STATE_ERROR = 4,
        BG_JOB_STATE_TRANSIENT_ERROR = 5,
        BG_JOB_STATE_TRANSFERRED = 6,
        BG_JOB_STATE_ACKNOWLEDGED = 7,
        BG_JOB_STATE_CANCELLED = 8,
    }

    public enum BG_JOB_PRIORITY
    {
        BG_JOB_PRIORITY_FOREGROUND = 0,
        BG_JOB_PRIORITY_HIGH = 1,
        BG_JOB_PRIORITY_NORMAL = 2,
        BG_JOB_PRIORITY_LOW = 3,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GUID
    {
        public uint Data1;
        public ushort Data2;
        public ushort Data3;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Data4;
    }

    [ComImport, Guid("5ce34c0d-0dc9-4c1f-897c-daa1b78cee7c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBackgroundCopyManager
    {
        void CreateJob([MarshalAs(UnmanagedType.LPWStr)] string DisplayName, BG_JOB_TYPE Type, out GUID pJobId, out IBackgroundCopyJob ppJob);

        void GetJob(ref GUID jobID, out IBackgroundCopyJob ppJob);

        void EnumJobs(uint dwFlags, out IEnumBackgroundCopyJobs ppEnum);
    }

    [ComImport, Guid("1af4f612-3b71-466f-8f58-7b6f73ac57ad"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumBackgroundCopyJobs
    {
        /// <summary>
        /// Takes a single job slot where the BITS method fills an array of celt jobs, so only a
        /// celt of 1 fits.
        /// </summary>
        void Next(uint celt, out IBackgroundCopyJob rgelt, ref uint pceltFetched);

        void Skip(uint celt);

        void Reset();

        void Clone(out IEnumBackgroundCopyJobs ppenum);

        void GetCount(out uint puCount);
    }

    [ComImport, Guid("37668d37-507e-4160-9316-26306d150b12"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBackgroundCopyJob
    {
        void AddFileSet(uint cFileCount, IntPtr pFileSet);

        void AddFile([MarshalAs(UnmanagedType.LPWStr)] string RemoteUrl, [MarshalAs(UnmanagedType.LPWStr)] string LocalName);

        void EnumFiles(out IEnumBackgroundCopyFiles pEnum);

        void Suspend();

        void Resume();

        void Cancel();

        void Complete();

        void GetId(out GUID pVal);

        void GetType(out BG_JOB_TYPE pVal);

        void GetProgress(IntPtr pVal);

        void GetTimes(IntPtr pVal);

        void GetState(out BG_JOB_STATE pVal);

        void GetError(out IBackgroundCopyError ppError);

        void GetOwner([MarshalAs(UnmanagedType.LPWStr)] out string pVal);

        void SetDisplayName([MarshalAs(UnmanagedType.LPWStr)] string Val);

        void GetDisplayName([MarshalAs(UnmanagedType.LPWStr)] out string pVal);

        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string Val);

        void GetDescription([MarshalAs(UnmanagedType.LPWStr)] out string pVal);

        void SetPriority(BG_JOB_PRIORITY Val);
    }

    [ComImport, Guid("ca51e165-c365-424c-8d41-24aaa4ff3c40"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumBackgroundCopyFiles
    {
        /// <summary>
        /// The same single slot applies here: only a celt of 1 fits.
        /// </summary>
        void Next(uint celt, out IBackgroundCopyFile rgelt, ref uint pceltFetched);
    }

    [ComImport, Guid("01b7bd23-fb88-4a77-8490-5891d3e4653a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBackgroundCopyFile
    {
        void GetRemoteName([MarshalAs(UnmanagedType.LPWStr)] out string pVal);

        void GetLocalName([MarshalAs(UnmanagedType.LPWStr)] out string pVal);
    }

    [ComImport, Guid("19c613a0-fcb8-4f28-81ae-897c3d078f81"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBackgroundCopyError
    {
        void GetError(out int pContext, out int pCode);

        void GetFile(out IBackgroundCopyFile pVal);

        void GetErrorDescription(uint LanguageId, [MarshalAs(UnmanagedType.LPWStr)] out string pErrorDescription);
    }

    [ComImport, Guid("f1bd1079-9f01-4bdc-8036-f09b70095066"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBackgroundCopyJobHttpOptions
    {
        void SetClientCertificateByID(int StoreLocation, [MarshalAs(UnmanagedType.LPWStr)] string StoreName, IntPtr pCertHashBlob);

        void SetClientCertificateByName(int StoreLocation, [MarshalAs(UnmanagedType.LPWStr)] string StoreName, [MarshalAs(UnmanagedType.LPWStr)] string SubjectName);

        void RemoveClientCertificate();

        void GetClientCertificate(IntPtr pStoreLocation, IntPtr pStoreName, IntPtr ppCertHashBlob, IntPtr pSubjectName);

        void SetCustomHeaders([MarshalAs(UnmanagedType.LPWStr)] string RequestHeaders);
    }

    /// <summary>The BITS 5.0 background copy manager.</summary>
    [ComImport, Guid("1ecca34c-e88a-44e3-8d6a-8921bde9e452"), ClassInterface(ClassInterfaceType.None)]
    public class BackgroundCopyManager5_0Class
    {
    }
}

/*
 * Makes sure the directory exists, clears its NTFS compression and encryption, and then deletes
 * everything inside it, so the import starts with an empty, plain directory. The directory itself
 * is kept.
 */
using System.IO;

namespace Docker.Engines.WSL2
{
    public class WSL2DistroDirCleanup : IWSL2DistroDirCleanup
    {
        public void PrepareDir(string destinationDir)
        {
            Directory.CreateDirectory(destinationDir);
            // The attributes are read once, and both checks use that single snapshot taken before
            // either change.
            var dirAttributes = File.GetAttributes(destinationDir);
            if ((dirAttributes & FileAttributes.Compressed) == FileAttributes.Compressed)
            {
                using (var target = Core.NtfsFileInfo.ForDirectory(destinationDir))
                {
                    target.Uncompress();
                }
            }

            if ((dirAttributes & FileAttributes.Encrypted) == FileAttributes.Encrypted)
            {
                File.Decrypt(destinationDir);
            }

            var dir = new DirectoryInfo(destinationDir);
            // Subdirectories are deleted recursively and files one at a time; any failure, such as
            // a locked file, throws and stops the cleanup.
            foreach (var innerDir in dir.GetFileSystemInfos())
            {
                if (innerDir is DirectoryInfo di)
                {
                    di.Delete(true);
                }
                else
                {
                    innerDir.Delete();
                }
            }
        }
    }
}

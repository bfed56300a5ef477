using System.IO;

namespace Docker.Core.Tests
{
    /// <summary>
    /// Each call makes a fresh random folder in the temp directory and returns a path inside it,
    /// without creating the file.
    /// </summary>
    internal static class TempFile
    {
        public static string Path(string name = "file.json")
        {
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, name);
        }
    }
}

/*
 * Reads a whole text file into a string for callers that resolve IFileLoader through injection.
 */
using System.IO;
using Docker.Core.Di;

namespace Docker.Core.Features
{
    [ImplementedBy(typeof(FileLoader))]
    public interface IFileLoader
    {
        string Load(string fileName);
    }

    public class FileLoader : IFileLoader
    {
        public string Load(string fileName)
        {
            if (!File.Exists(fileName))
            {
                // A missing file gives the same result as an empty file instead of throwing.
                return "";
            }

            using (var file = File.OpenText(fileName))
            {
                return file.ReadToEnd();
            }
        }
    }
}

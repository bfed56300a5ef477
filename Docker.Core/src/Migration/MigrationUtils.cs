/*
 * Reads and writes settings objects as JSON files with Newtonsoft. Saving creates or overwrites
 * the file with indented output, and loading deserialises the whole file into the requested type.
 */
using System.IO;
using Newtonsoft.Json;

namespace Docker.Core.Migration
{
    public class MigrationUtils : IMigrationUtils
    {
        public void SaveSettings<T>(string path, T settings)
        {
            using (var file = File.CreateText(path))
            {
                var serializer = new JsonSerializer
                {
                    Formatting = Formatting.Indented
                };
                serializer.Serialize(file, settings);
            }
        }

        public T LoadSettings<T>(string path)
        {
            using (var file = File.OpenText(path))
            {
                var serializer = new JsonSerializer();
                return (T) serializer.Deserialize(file, typeof(T));
            }
        }
    }
}

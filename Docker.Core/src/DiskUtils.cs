/*
 * Builds random paths under the user's temp folder; CreateTempFolder also creates the directory.
 */
using System;
using System.IO;

namespace Docker.Core
{
    public class DiskUtils
    {
        public static string GetTempFileName()
        {
            // Dots are removed, so a name like ab12cd34.x9z becomes ab12cd34x9z.
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName().Replace(".", ""));
        }

        public static string CreateTempFolder()
        {
            var temp = GetTempFileName();
            Directory.CreateDirectory(temp);
            return temp;
        }
    }
}

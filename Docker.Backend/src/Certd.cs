/*
 * Mirrors a tree of certificate folders under a destination path, walking it recursively and
 * passing each file to a caller-supplied write callback. Copy stores the port separator and
 * callback in fields before the walk, so the recursion and FixFolderName read them as shared
 * state. Folder names ending in a listed separator plus digits get that separator replaced. A
 * failing file is logged and skipped; any other exception ends the copy with a warning.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Docker.Backend
{
   using Core;

   public class Certd : ICertd
   {
      public string PortSeparator;

      private WriteDelegate _write;

      private readonly ILogger _logger = new Logger("Certd");

      public delegate void WriteDelegate(string destinationFilePath, string inputFilePath);
      
      public void Copy(string sourceDirectory, string rootDestinationPath, string portSeparator, WriteDelegate write)
      {
         try
         {
            // A missing source directory returns silently, without changing the stored separator
            // or callback.
            if (!Directory.Exists(sourceDirectory))
            {
               return;
            }

            this.PortSeparator = portSeparator;
            this._write = write;
            this.ParseDirectoryToCopyCertsInDb(sourceDirectory, rootDestinationPath);
         }
         catch (Exception ex)
         {
            this._logger.Warning($"Failed to copy certs: {ex}");
         }
      }
      
      //multiple /etc/docker/certs.d under the same folder
      private void ParseDirectoryToCopyCertsInDb(string directory, string destination)
      {
         foreach (var f in Directory.GetDirectories(directory))
         {
            var fileInfo = new FileInfo(f);
            var folderName = fileInfo.Name;

            folderName = FixFolderName(folderName);

            // Destination paths are joined with '/', and each subfolder's translated name is
            // appended before recursing.
            this.ParseDirectoryToCopyCertsInDb(f, destination + "/" + folderName);
         }

         foreach (var f in Directory.GetFiles(directory))
         {
            try
            {
               var fileInfo = new FileInfo(f);
               var fileName = fileInfo.Name;

               var filePath = $"{destination}/{fileName}";

               this._write(filePath, f);
            }
            catch (Exception e)
            {
               this._logger.Warning($"Failed to copy certs file: {e}");
            }
         }
      }

      /// <summary>
      /// Only the first listed separator that matches is replaced, at its last occurrence. Example:
      /// with PortSeparator ':', "registry_5000" matches [_](\d+)$, LastIndexOf gives 8, and the
      /// result is "registry:5000"; "registry" is returned unchanged.
      /// </summary>
      public string FixFolderName(string folder)
      {
         //Old keys might not be compatible, translate it to the new ':'
         var possibleSeperators = new[] {"_", "\uF03A"};
         foreach (var portSeperator in possibleSeperators)
         {
            var regex = new Regex($"[{portSeperator}](\\d+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            var match = regex.Match(folder);
            if (match.Success)
            {
               var index = folder.LastIndexOf(portSeperator);
               folder = folder.Remove(index, 1).Insert(index, this.PortSeparator);
               break;
            }
         }

         return folder;
      }
   }
}

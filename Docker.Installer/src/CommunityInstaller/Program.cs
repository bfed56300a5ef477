/*
 * Entry point. It attaches to the parent console so output shows when the installer is started
 * from a terminal, strips --remove-self, parses the settings, resolves a command and returns that
 * command's exit code. Exceptions are printed and -1 is returned. With --remove-self it finally
 * starts a hidden cmd that waits about three seconds, deletes the executable, and also removes the
 * folder when the executable was its only file.
 */
using CommunityInstaller.Cmd;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace CommunityInstaller
{
    public class Program
    {
        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        private static extern bool AttachConsole(uint dwProcessId);
        private const uint ATTACH_PARENT_PROCESS = 0xFFFFFFFF;

        [STAThread]
        public static int Main(string[] args)
        {
            // The result is ignored. Without a parent console the call fails and console writes
            // are not shown.
            AttachConsole(ATTACH_PARENT_PROCESS);
            var selfRemoval = args.Contains("--remove-self");
            if (selfRemoval)
            {
                // Removed before parsing, so InstallerSettings.FromArgs never sees this switch.
                args = args.Where(a => a != "--remove-self").ToArray();
            }

            // Stays -1 when parsing or the command throws.
            var rc = -1;
            try
            {
                var settings = InstallerSettings.FromArgs(args);

                var cmd = CommandResolver.Resolve(settings);
                rc = cmd.Run(settings);
            }
            catch (InvalidOperationException oe)
            {
                Console.Write($"Invalid operation: {oe.Message}");
            }
            catch (Exception e)
            {
                Console.Write(e.ToString());
            }
            if (selfRemoval)
            {
                var fileName = Process.GetCurrentProcess().MainModule.FileName;
                // choice /T 3 /D Y works as a three-second delay, giving this process time to exit
                // and release the file before del runs.
                var cmdParams = $"/C choice /C Y /N /D Y /T 3 & del /F /Q \"{fileName}\"";

                var parentDir = new FileInfo(fileName).DirectoryName;

                var dir = new DirectoryInfo(parentDir);

                //make sure only installer is here (so it shouldn't be App/../UserState)
                if (dir.GetFiles().Count() == 1)
                {
                    cmdParams += $" & rmdir \"{parentDir}\"";
                }

                var processStartInfo = new ProcessStartInfo
                {
                    Arguments = cmdParams,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "cmd.exe"
                };
                // Not waited on; Main returns right away, which lets the delayed delete succeed.
                Process.Start(processStartInfo);
            }

            return rc;
        }
    }
}

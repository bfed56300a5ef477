/*
 * Starts the child program from the resources folder through ManagedProcess and follows it by the
 * pids it writes. A second start must end the first child, Stop must end the current one, and a
 * second Stop with nothing running must not throw. The environment variable given to the first
 * start shows up in the child's logged line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Docker.ManagedProcesses;
using Xunit;

namespace Docker.Tests
{
    public class ManagedProcessTests
    {
        /// <summary>
        /// The child (resources/managed-child.exe) writes its pid to the file named in its second
        /// argument.
        /// </summary>
        private static int WaitForPid(string pidFile)
        {
            // Waiting for the trailing newline keeps a half-written pid from being parsed.
            TempPath.Until(() => File.Exists(pidFile) && File.ReadAllText(pidFile).EndsWith("\n"));
            return int.Parse(File.ReadAllText(pidFile).Trim());
        }

        private static bool IsRunning(int pid)
        {
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process has the id, which counts
                // as not running.
                return false;
            }
        }

        [Fact]
        public void StartRunsTheProgramOfTheResourcesFolderUntilStopOrTheNextStart()
        {
            var process = new ManagedProcess(typeof(ManagedProcessTests), "managed-child.exe", false);
            var firstPid = TempPath.Create("first.pid");
            var secondPid = TempPath.Create("second.pid");

            process.Start("first " + firstPid, null, new Dictionary<string, string> { { "CHILD_VAR", "from-env" } });
            var first = WaitForPid(firstPid);
            Assert.True(IsRunning(first));
            Assert.True(TempPath.Until(() => new Logger("test").AllLogs().Contains("child first from-env")));

            process.Start("second " + secondPid);
            var second = WaitForPid(secondPid);
            Assert.False(IsRunning(first));
            Assert.True(IsRunning(second));

            process.Stop();
            Assert.False(IsRunning(second));
            // A second Stop, with no child left, must not throw.
            process.Stop();
        }
    }
}

/*
 * Runs the installer CLI under Mono as a child process and checks what it does to two state files.
 * The wsl.exe program on PATH and the credential helper read and rewrite these files, and they
 * find them through environment variables. Each test instance seeds its own temp folder with three
 * running distros and two stored credentials, and deletes the folder on dispose, so no two tests
 * share state. Run returns the exit code and all of standard error, and the tests then compare the
 * files.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Docker.InstallerCli.Tests
{
    /// <summary>
    /// Runs InstallerCli.exe as the installer does, against the stand-ins for wsl.exe (put on PATH)
    /// and the credential helper (copied beside the program), whose state files live in a temp folder.
    /// </summary>
    public class ProgramTest : IDisposable
    {
        /// <summary>
        /// Base directory of the test assembly; InstallerCli.exe and the wsl folder are expected
        /// beside it.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private string Distros => Path.Combine(_dir, "distros");
        private string Credentials => Path.Combine(_dir, "credentials");

        public ProgramTest()
        {
            // WSL 2 needs a Windows build the program reads from the registry (emulated under Mono).
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                // The build is written only when absent, so a value already on the machine is left
                // as it is.
                if (key.GetValue("CurrentBuild") == null)
                {
                    key.SetValue("CurrentBuild", "19045");
                }
            }
            Directory.CreateDirectory(_dir);
            // Each line is name, state and WSL version; the first distro is not the app's and must
            // survive uninstall.
            File.WriteAllText(Distros, "Ubuntu Running 2\ndocker-desktop Running 2\ndocker-desktop-data Running 2\n");
            File.WriteAllText(Credentials, "https://index.docker.io/v1/ alice\nghcr.io bob\n");
        }

        public void Dispose() => Directory.Delete(_dir, true);

        private (int ExitCode, string Error) Run(string args, string wslDir = null)
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Bin, "InstallerCli.exe")}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            // Prepending puts this folder first in the search, so wsl.exe resolves here before any
            // system copy; passing wslDir swaps in another folder.
            start.EnvironmentVariables["PATH"] = (wslDir ?? Path.Combine(Bin, "wsl")) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            start.EnvironmentVariables["WSL_STUB_DISTROS"] = Distros;
            start.EnvironmentVariables["CREDENTIAL_STUB_STORE"] = Credentials;
            using (var p = Process.Start(start))
            {
                // Reading stderr to the end before WaitForExit keeps the child from blocking on a
                // full redirected pipe.
                var error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, error);
            }
        }

        [Fact]
        public void UninstallRemovesTheAppDistrosAndCredentialsAndLeavesOtherDistros()
        {
            var (exitCode, error) = Run("--user -k -u");

            // Passing the captured stderr as the message shows the program's output when the exit
            // code isn't zero.
            Assert.True(exitCode == 0, error);
            Assert.Equal("Ubuntu Running 2\n", File.ReadAllText(Distros));
            Assert.Equal("", File.ReadAllText(Credentials));
        }

        [Fact]
        public void UpdateStopsTheAppDistrosAndRemovesOnlyTheMainOne()
        {
            var (exitCode, error) = Run("--user -k -p");

            Assert.True(exitCode == 0, error);
            // Update leaves the data distro registered but stopped, removes the main one, and
            // keeps both credential lines.
            Assert.Equal("Ubuntu Running 2\ndocker-desktop-data Stopped 2\n", File.ReadAllText(Distros));
            Assert.Equal(2, File.ReadAllLines(Credentials).Length);
        }

        [Fact]
        public void FailingWslCallGivesNonZeroExitAndMessage()
        {
            // lists through the stand-in, refuses everything else
            var wslDir = Path.Combine(_dir, "failing");
            Directory.CreateDirectory(wslDir);
            var wsl = Path.Combine(wslDir, "wsl.exe");
            // The script forwards calls whose first argument is -l to the usual wsl.exe so listing
            // works; any other call prints a message to stderr and exits with 5.
            File.WriteAllText(wsl, $"#!/bin/sh\n[ \"$1\" = -l ] && exec \"{Path.Combine(Bin, "wsl", "wsl.exe")}\" \"$@\"\necho Access is denied. >&2\nexit 5\n");
            Process.Start("chmod", $"+x \"{wsl}\"").WaitForExit();

            var (exitCode, error) = Run("-k -u", wslDir);

            // The program reports a failed WSL call as 1, while an unknown argument gives 2 in the
            // next test.
            Assert.Equal(1, exitCode);
            Assert.Contains("Failed to terminate distro docker-desktop", error);
            Assert.Contains("Access is denied.", error);
        }

        [Fact]
        public void UnknownArgumentIsRefused()
        {
            Assert.Equal(2, Run("--user -x").ExitCode);
        }
    }
}

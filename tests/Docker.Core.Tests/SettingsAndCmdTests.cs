/*
 * Checks settings persistence through SettingsLoader on a temporary file, and Cmd running real
 * processes with exit codes, captured output, streams and timeouts.
 */
using System;
using System.IO;
using Xunit;

namespace Docker.Core.Tests
{
    public class SettingsAndCmdTests
    {
        [Fact]
        public void SettingsAreSavedAndReadBack()
        {
            var path = TempFile.Path("settings.json");
            var loader = new SettingsLoader(path);
            Assert.Equal(new Settings().Cpus, loader.Get().Cpus);

            // Two changes, so a Diff against the defaults counts 2; RemoveSensitiveData keeps only
            // Cpus and drops the shared directory list.
            var saved = loader.SaveChanges(s => { s.Cpus = 5; s.FilesharingDirectories.Add("/data"); });

            var read = new SettingsLoader(path).Get();
            Assert.Equal(5, read.Cpus);
            Assert.Equal(new[] { "/data" }, read.FilesharingDirectories);
            var diff = Settings.Diff(new Settings(), saved);
            Assert.Equal(2, diff.Count);
            Assert.Equal(new[] { "Cpus" }, Settings.RemoveSensitiveData(diff).Keys);

            loader.ResetSettingsFile();
            Assert.Equal(new Settings().Cpus, loader.Get().Cpus);
        }

        [Fact]
        public void ALegacyFileIsRefused()
        {
            var path = TempFile.Path("settings.json");
            // VmCpus is a legacy key, so reading the file throws.
            File.WriteAllText(path, "{\"VmCpus\": 2}");
            Assert.ThrowsAny<Exception>(() => new SettingsLoader(path).Get());
        }

        [Fact]
        public void CmdRunsAProcess()
        {
            var cmd = new Cmd();
            // The script reads "in" from standard input, writes to both output streams and exits
            // with 3.
            var result = cmd.Run("/bin/sh", "-c \"read line; echo out $line; echo err >&2; exit 3\"", "in\n");
            Assert.Equal(3, result.ExitCode);
            Assert.Equal("out in", result.StandardOutput.Trim());
            Assert.Equal("err", result.ErrorOutput.Trim());
            Assert.Contains("err", result.CombinedOutput);
            Assert.Equal(0, cmd.Run("/bin/true", ""));

            using (var stdout = new MemoryStream())
            {
                var info = cmd.RunAsync("/bin/echo", "async", stdout, Stream.Null).Result;
                Assert.Equal(0, info.ExitCode);
                Assert.Equal("async\n", System.Text.Encoding.UTF8.GetString(stdout.ToArray()));
            }

            // A 300 ms limit on a 5-second sleep throws TimeoutException.
            Assert.Throws<TimeoutException>(() => cmd.Run("/bin/sleep", "5", 300));
        }
    }
}

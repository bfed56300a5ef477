/*
 * Checks core configuration against literal input: Windows version predicates, command-line
 * options, the administrator settings file, and the daemon client over a named pipe. The
 * admin-settings test builds an enterprise Edition from a temporary componentsVersion.json, then
 * rewrites one file several times under the same loader to see how valid, outdated and malformed
 * content are handled. The pipe test answers with hand-written HTTP responses on the docker_engine
 * pipe.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.UpdateDownloader;
using HttpOverStream.NamedPipe;
using Xunit;

namespace Docker.Core.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void OsConditionsMatchAndRefuseMalformedText()
        {
            // With build 19045, UBR 900 and Professional, the first predicate holds through
            // [BuildNumber] >= 19045 although [UBR] > 1040 fails; the second fails because 19045 >
            // 19000 makes the negation false and the edition is not Home.
            var version = new WindowsOSVersion { BuildNumber = 19045, UBR = 900, EditionID = "Professional" };
            Assert.True(new WindowsOSVersionPredicate("[EditionID] != Home && ([BuildNumber] >= 19045 || [UBR] > 1040)").Match(version));
            Assert.False(new WindowsOSVersionPredicate("!([BuildNumber] > 19000) || [EditionID] == 'Home'").Match(version));
            // Blank text parses to null, while an incomplete comparison or an unknown field throws
            // FormatException.
            Assert.Null(WindowsOSVersionPredicate.ParseOrNull(" "));
            Assert.Throws<FormatException>(() => new WindowsOSVersionPredicate("[BuildNumber] >= "));
            Assert.Throws<FormatException>(() => new WindowsOSVersionPredicate("[Nope] == 1"));
        }

        [Fact]
        public void ACommandLineValueThatCannotBeReadIsLeftUnset()
        {
            // "mac" and "yes" are values the options cannot read, so both stay null while the bare
            // --unattended flag is set.
            var options = new CommandLineOptions(new[] { "--start-engine=mac", "--use-wsl2=yes", "--unattended" });
            Assert.Null(options.StartEngine);
            Assert.Null(options.UseWSL2);
            Assert.True(options.Unattended);
        }

        [Fact]
        public void AdminSettingsFileIsReadOnlyWhenValid()
        {
            var resources = Paths.ResourcesPath;
            Directory.CreateDirectory(resources);
            // The file only has to exist while the Edition is built; it is deleted right after.
            File.WriteAllText(Path.Combine(resources, "componentsVersion.json"), "{\"Edition\": \"enterprise\"}");
            var edition = new Edition(new ComponentVersions());
            File.Delete(Path.Combine(resources, "componentsVersion.json"));

            var file = TempFile.Path("admin-settings.json");
            var loader = new EnterpriseConfigurationFileLoader(file, edition);
            // With no file yet, Get answers null.
            Assert.Null(loader.Get());

            // A data folder, the default one too, is canonicalized through a Windows call: none here.
            File.WriteAllText(file, "{\"configurationFileVersion\": 2, \"analyticsEnabled\": {\"value\": false, \"locked\": true}, \"linuxVM\": {\"dataFolder\": null}}");
            var config = loader.Get();
            Assert.True(config.AnalyticsEnabled.IsLocked);
            var settings = new Settings();
            config.OverrideLockedSettings(settings);
            Assert.False(settings.AnalyticsEnabled);

            // Version 1 is incompatible: Get answers null, and only CheckJson reports why.
            File.WriteAllText(file, "{\"configurationFileVersion\": 1}");
            Assert.Null(loader.Get());
            Assert.Throws<IncompatibleAdminSettingsException>(() => loader.CheckJson());

            File.WriteAllText(file, "{ not json");
            Assert.Null(loader.Get());
            Assert.ThrowsAny<Exception>(() => loader.CheckJson());
        }

        [Fact]
        public async Task DaemonClientGetsOverThePipeAndAFailedRequestThrows()
        {
            using (var stop = new CancellationTokenSource())
            {
                // The handler reads the request line, skips headers up to the blank line, and
                // answers 200 with a JSON body only for GET /version; anything else gets 404 with
                // the body "no".
                var serving = new NamedPipeListener("docker_engine").StartAsync(async stream =>
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var request = await reader.ReadLineAsync();
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    var body = request.StartsWith("GET /version ") ? "{\"Version\":\"1\"}" : "no";
                    var status = body == "no" ? "404 Not Found" : "200 OK";
                    var bytes = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\n\r\n{body}");
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                    await stream.FlushAsync();
                }, stop.Token);

                Assert.Equal("{\"Version\":\"1\"}", await new DockerDaemonClient().GetAsync("/version"));
                var e = await Assert.ThrowsAsync<DockerException>(() => new DockerDaemonClient().GetAsync("/info"));
                // The failure message carries the response body.
                Assert.Equal("Docker daemon query failed: no", e.Message);
                // Cancelling stops the listener, so awaiting it ends the test cleanly.
                stop.Cancel();
                await serving;
            }
        }
    }
}

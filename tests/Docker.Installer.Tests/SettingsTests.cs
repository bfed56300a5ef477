using System;
using Xunit;

namespace Docker.Installer.Tests
{
    [Collection("installer")]
    public class SettingsTests
    {
        [Fact]
        public void InstallFlagsAreParsed()
        {
            var s = InstallerSettings.FromArgs(new[]
            {
                "install", "-package", "pkg.zip", "-vm-package", "vm.tar", "--quiet", "--user", "--accept-license",
                "--backend=wsl-2", "--wsl-default-data-root=\"/data/wsl\"", "--proxy-http-mode=manual",
                "--override-proxy-http=proxy:3128", "--installation-dir=/opt/dd", "--errfile=/tmp/err.json",
            });

            Assert.Equal(Command.Install, s.Command);
            Assert.Equal("pkg.zip", s.InstallSettings.Package);
            Assert.Equal("vm.tar", s.InstallSettings.VMPackage);
            Assert.True(s.UISettings.Quiet && s.UISettings.AcceptLicense && s.GlobalOverrides.User);
            Assert.Equal("wsl-2", s.UISettings.BackendMode);
            Assert.Equal("/data/wsl", s.UISettings.WSLDefaultDataRoot);
            Assert.Equal("manual", s.UISettings.ProxyHttpMode);
            Assert.Equal("http://proxy:3128/", s.UISettings.OverrideProxyHttp);
            Assert.Equal("/opt/dd", s.GlobalOverrides.InstallationDir);
            Assert.Equal("/tmp/err.json", s.UISettings.ErrorFile);
        }

        [Fact]
        public void OtherCommandsAreParsed()
        {
            var uninstall = InstallerSettings.FromArgs(new[] { "uninstall", "--keep-data", "--registry-key=Custom" });
            Assert.Equal(Command.Uninstall, uninstall.Command);
            Assert.True(uninstall.GlobalOverrides.KeepDataOnUninstall);
            Assert.Equal("Custom", uninstall.GlobalOverrides.RegistryKey);
            Assert.Null(uninstall.InstallSettings.Package);

            var prepare = InstallerSettings.FromArgs(new[] { "prepare", "-package", "pkg.zip", "--prepare-dir=/tmp/prep" });
            Assert.Equal(Command.Prepare, prepare.Command);
            Assert.Equal("/tmp/prep", prepare.GlobalOverrides.PrepareDir);

            Assert.Equal(Command.Validate, InstallerSettings.FromArgs(new[] { "validate" }).Command);
        }

        [Theory]
        [InlineData("frobnicate")]
        [InlineData("install", "-package", "p", "--backend=podman")]
        [InlineData("install", "-package", "p", "--no-windows-containers", "--backend=windows")]
        [InlineData("install", "-package", "p", "--admin-settings={\"configurationFileVersion\": 2}")]
        [InlineData("install", "-package", "p", "--allowed-org=org", "--admin-settings={\"configurationFileVersion\": 1}")]
        [InlineData("install", "-package", "p", "--override-proxy-https=http://user:secret@proxy:3128")]
        [InlineData("install", "-package", "p", "--proxy-http-mode=auto")]
        public void ArgumentErrorsExitWithTheArgumentCode(params string[] args)
        {
            var e = Assert.ThrowsAny<ArgumentException>(() => InstallerSettings.FromArgs(args));
            Assert.Equal((int)ExitCode.InstallationArgumentInvalid, Program.ExitCodeFor(e));
        }

        [Fact]
        public void AMissingPackageIsAGeneralError()
        {
            var e = Assert.ThrowsAny<Exception>(() => InstallerSettings.FromArgs(new[] { "install", "--quiet" }));
            Assert.Equal((int)ExitCode.GeneralError, Program.ExitCodeFor(e));
        }
    }
}

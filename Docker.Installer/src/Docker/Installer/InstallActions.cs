/*
 * Builds the Docker Desktop installer manifest: an ordered list of install steps, the prerequisite
 * checks, two InstallerCli hook actions (described as stopping the VM before an update and as
 * removing VM and images), the registry key and the display name. Build reads the current Windows
 * version once and drops any step whose OS condition does not match it. The perUser flag splits
 * the plan. All-users installs add the docker-users group, the Windows feature steps and the
 * backend service. Per-user installs pass "--user" to InstallerCli and write to the current user's
 * Start menu and environment key. The step and prerequisite sequences are lazy iterators, so their
 * bodies run only when they are enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Docker.Core.Features;
using Docker.Core.UpdateDownloader;
using Microsoft.Win32;

namespace Docker.Installer
{
    internal static class InstallActions
    {
        public const string ProductDisplayName = "Docker Desktop";

        /// <summary>
        /// Used as the manifest's registry key when GlobalOverrides.RegistryKey is null or empty.
        /// </summary>
        private const string DefaultRegistryKey = "Docker Desktop";
        private const string DockerUsersGroup = "docker-users";
        /// <summary>
        /// Parsed by WindowsOSVersionPredicate.ParseOrNull and requires build 19045 or later. It
        /// gates the WSL 2 and Docker VMM feature steps and is also the first prerequisite.
        /// </summary>
        private const string MinimumWindowsCondition = "[BuildNumber] >= 19045";
        /// <summary>
        /// Keeps the same build floor and adds an EditionID exclusion list, so the Hyper-V and
        /// Windows Containers feature steps are dropped on the listed Home and Core editions.
        /// </summary>
        private const string WindowsProCondition =
            "[EditionID] != Home && [EditionID] != HomeEval && [EditionID] != Core && [EditionID] != CoreN && " +
            "[EditionID] != CoreSingleLanguage && [EditionID] != CoreCountrySpecific && ([BuildNumber] >= 19045)";

        /// <summary>
        /// Passed as the timeout of the CLI plugin install step. The two hook actions get
        /// HookTimeoutMs instead, which is 2 * 60 * 1000 = 120000 ms.
        /// </summary>
        private const int InfiniteTimeoutMs = -1;
        private const int HookTimeoutMs = 2 * 60 * 1000;

        /// <summary>
        /// Production entry point. It forwards the architecture of the running OS, so the Docker
        /// VMM step is included or skipped for this machine.
        /// </summary>
        public static Manifest Build(InstallerSettings settings, string buildNumber, string displayVersion, bool perUser)
        {
            return Build(settings, buildNumber, displayVersion, perUser, RuntimeInformation.OSArchitecture);
        }

        // osArchitecture is a parameter so the ARM64 skip of the Docker VMM group is testable on any host.
        internal static Manifest Build(InstallerSettings settings, string buildNumber, string displayVersion,
            bool perUser, Architecture osArchitecture)
        {
            // Read once and captured by every Applies filter below, so the install steps and both
            // hooks are tested against the same version.
            WindowsOSVersion os = WindowsOSVersion.Get();
            // A step whose OSCondition does not match is dropped entirely rather than passed on
            // disabled. For example, on an excluded Home edition both Hyper-V feature steps
            // disappear.
            var steps = Components(perUser, settings.UISettings.BackendMode, osArchitecture).Where(a => Applies(a, os));
            var prereqs = Prerequisites(perUser, settings.GlobalOverrides.MSStoreInstall);
            string fromVersion = FromVersion(settings.GlobalOverrides);

            return new Manifest(
                buildNumber,
                displayVersion,
                steps,
                prereqs,
                fromVersion,
                new[] { Exec(perUser, "-k -p", "Stopping VM and preparing for update", HookTimeoutMs) }.Where(a => Applies(a, os)),
                new[] { Exec(perUser, "-k -u", "Removing VM and images", HookTimeoutMs) }.Where(a => Applies(a, os)),
                string.IsNullOrEmpty(settings.GlobalOverrides.RegistryKey) ? DefaultRegistryKey : settings.GlobalOverrides.RegistryKey,
                ProductDisplayName);
        }

        /// <summary>
        /// A prepared install reports an empty from-version even when FromVersion is set. Otherwise
        /// a null FromVersion becomes "", so the manifest never receives null here.
        /// </summary>
        private static string FromVersion(GlobalOverrides overrides)
        {
            if (overrides.PreparedInstall)
            {
                return "";
            }
            return overrides.FromVersion ?? "";
        }

        /// <summary>
        /// Yields steps in install order. The group, Windows feature and service steps are yielded
        /// only for all-users installs. The shortcut, auto-start, PATH and CLI plugin steps follow
        /// for both kinds of install.
        /// </summary>
        private static IEnumerable<IStep> Components(bool perUser, string backendMode, Architecture osArchitecture)
        {
            if (!perUser)
            {
                yield return new CreateGroupAction
                {
                    GroupName = DockerUsersGroup,
                    GroupDescription = "Members of this group can access features exposed by the Docker Desktop service (such as Windows Containers and the Hyper-V backend).",
                    Description = "Create docker-users group",
                };
                // Follows the group creation step in the yielded order.
                yield return new AddToGroupAction { GroupName = DockerUsersGroup, Description = "Add user to docker-users group" };
                // Linked to backend "wsl-2" and on by default. See EnableFeatures for how a chosen
                // backend mode turns the other feature steps off.
                yield return EnableFeatures(
                    new[] { "VirtualMachinePlatform", "Microsoft-Windows-Subsystem-Linux" },
                    "Use WSL 2 instead of Hyper-V (recommended)", "wsl-2", MinimumWindowsCondition, optional: true, enabledByDefault: true, backendMode);
                // Not optional and off by default. With BackendMode "hyper-v" it still stays off,
                // because a matching mode only restores enabledByDefault, and that is false here.
                yield return EnableFeatures(new[] { "Microsoft-Hyper-V" }, "Enable Hyper-V Windows Features", "hyper-v", WindowsProCondition, optional: false, enabledByDefault: false, backendMode);
                // Repeats Microsoft-Hyper-V alongside Containers and shares the "hyper-v" link, so
                // a "wsl-2" or "docker-vmm" mode switches it off as well.
                yield return EnableFeatures(new[] { "Microsoft-Hyper-V", "Containers" }, "Allow Windows Containers to be used with this installation", "hyper-v", WindowsProCondition, optional: true, enabledByDefault: false, backendMode);
                // Docker VMM is x64-only: skip it on ARM64 hosts.
                if (osArchitecture != Architecture.Arm64)
                {
                    yield return EnableFeatures(new[] { "HypervisorPlatform", "VirtualMachinePlatform" }, "Enable Windows Hypervisor Platform and Virtual Machine Platform for the Docker VMM backend", "docker-vmm", MinimumWindowsCondition, optional: true, enabledByDefault: true, backendMode);
                }
                yield return new ServiceAction("com.docker.service", "Docker Desktop Service", "auto", "Run backend service", "LocalSystem", "com.docker.service");
            }
            // The Start menu shortcut is mandatory; the desktop shortcut below is optional.
            yield return Shortcut(perUser, "[StartMenu]", "Add shortcut to start menu", optional: false);
            yield return Shortcut(perUser, "[Desktop]", "Add shortcut to desktop", optional: true);
            yield return new AutoStartAction("Docker Desktop.exe", "Automatically start on logon", optional: false);
            yield return BinariesOnPath(perUser);
            // Runs InstallerCli with "-i", or "--user -i" for per-user installs, with no time
            // limit.
            yield return Exec(perUser, "-i", "Install Docker CLI plugins", InfiniteTimeoutMs);
        }

        /// <summary>
        /// The Windows version check is yielded first for every install. Per-user installs cannot
        /// enable features, so they require Virtual Machine Platform to be enabled already, unless
        /// the install comes from the Microsoft Store. Only all-users installs check the Server and
        /// Workstation services.
        /// </summary>
        private static IEnumerable<IPrerequisite> Prerequisites(bool perUser, bool msStore)
        {
            yield return new OsVersionPreRequisite
            {
                Expression = MinimumWindowsCondition,
                ErrorMessage = "We've detected that you have an incompatible version of Windows.\n\nDocker Desktop requires Windows 10 Pro/Enterprise/Home 22H2 (19045) or Windows 11 Pro/Enterprise/Home 23H2 (22631) or above.\n\nTo continue with the installation, upgrade Windows to a supported version and then re-run the installer.",
                ExitCode = ExitCodes.UnsupportedWindowsVersion,
            };

            if (perUser)
            {
                if (!msStore)
                {
                    yield return new WindowsFeaturePreRequisite
                    {
                        RequiredFeatures = new[] { WindowsFeature.VirtualMachinePlatform.Name },
                        ErrorMessage = "Docker Desktop requires the \"Virtual Machine Platform\" Windows feature, which is not enabled on this machine.\n\nA per-user installation cannot enable it, because that requires administrator privileges. To continue, either:\n\n• run \"wsl --install\" in an administrative PowerShell, restart your computer, and re-run this installer; or\n• re-run this installer and choose \"All-users installation\", which enables the feature for you.",
                        ExitCode = ExitCodes.WindowsFeatureNotEnabled,
                    };
                }
                // Ends the sequence here, so per-user installs skip the service checks below.
                yield break;
            }

            yield return new ServicePreRequisite { ServiceName = "LanmanServer", ErrorMessage = "Docker Desktop requires the Server service to be enabled.", ExitCode = ExitCodes.WindowsServiceUnavailable };
            yield return new ServicePreRequisite { ServiceName = "LanmanWorkstation", ErrorMessage = "Docker Desktop requires the Workstation service to be enabled.", ExitCode = ExitCodes.WindowsServiceUnavailable };
        }

        /// <summary>
        /// backendMode is the user's chosen mode and linkedBackendMode is the mode this step
        /// serves. Enabled equals enabledByDefault when no mode is chosen or the two match, and
        /// false otherwise. For example, with mode "docker-vmm" the VMM step stays true and the WSL
        /// 2 step becomes false. A null OSCondition from ParseOrNull makes Applies keep the step.
        /// </summary>
        private static EnableFeaturesAction EnableFeatures(string[] features, string description, string linkedBackendMode, string osCondition, bool optional, bool enabledByDefault, string backendMode)
        {
            return new EnableFeaturesAction
            {
                RequiredFeatures = features,
                Description = description,
                IsOptional = optional,
                BackendMode = linkedBackendMode,
                IgnoreMissingFeatures = true,
                OSCondition = WindowsOSVersionPredicate.ParseOrNull(osCondition),
                Enabled = string.IsNullOrEmpty(backendMode) || linkedBackendMode == backendMode
                    ? enabledByDefault
                    : false,
            };
        }

        /// <summary>
        /// location selects [StartMenu] or [Desktop]. menuFolder is the current user's Start menu
        /// for per-user installs and the all-users Start menu otherwise.
        /// </summary>
        private static ShortcutAction Shortcut(bool perUser, string location, string description, bool optional)
        {
            string programs = Environment.GetFolderPath(perUser ? Environment.SpecialFolder.StartMenu : Environment.SpecialFolder.CommonStartMenu);
            return new ShortcutAction(ProductDisplayName, "Docker Desktop.exe", location, description, optional, shortcutProperties: "Docker.DockerForWindows.Settings", menuFolder: programs);
        }

        /// <summary>
        /// Adds resources/bin under INSTALLDIR to PATH. Per-user installs use the current user's
        /// HKCU\Environment key, and all-users installs use the machine environment key under HKLM.
        /// </summary>
        private static PathAction BinariesOnPath(bool perUser)
        {
            if (perUser)
            {
                return new PathAction("resources/bin", "Add binaries to path", "INSTALLDIR", optional: false,
                    hk: Registry.CurrentUser, envRegistryKeyname: @"Environment");
            }
            return new PathAction("resources/bin", "Add binaries to path", "INSTALLDIR", optional: false,
                hk: Registry.LocalMachine, envRegistryKeyname: @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment");
        }

        /// <summary>
        /// Per-user installs prefix the arguments with "--user ", so "-k -u" becomes "--user -k
        /// -u".
        /// </summary>
        private static ExecAction Exec(bool perUser, string args, string description, int timeoutMs)
        {
            return new ExecAction
            {
                Executable = "InstallerCli.exe",
                Arguments = perUser ? "--user " + args : args,
                TimeoutMs = timeoutMs,
                Description = description,
            };
        }

        /// <summary>
        /// A step with no OS condition applies everywhere. Otherwise its predicate must match the
        /// version read in Build.
        /// </summary>
        private static bool Applies(IStep step, WindowsOSVersion os)
        {
            return step.OSCondition == null || step.OSCondition.Match(os);
        }
    }
}

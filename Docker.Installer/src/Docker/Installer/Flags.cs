using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Docker.Core;

namespace Docker.Installer
{
    /// <summary>
    /// The instructions the installer should perform
    /// <para>
    /// This closely reflects the command line parameters the installer received.
    /// <br/>
    /// settings may be changed after construction to modify the way the installer acts
    /// </para>
    /// </summary>
    public class InstallerSettings
    {
        /// <summary>
        /// Constructor for new instance
        /// </summary>
        /// <param name="command">Command to be performed by the installer</param>
        /// <param name="overrides">Infrastructure/registry overrides</param>
        /// <param name="uiSettings">Instructions about UI user experience</param>
        /// <param name="installSettings">Detailed instructions about the install</param>
        public InstallerSettings(
            Command command,
            GlobalOverrides overrides = null,
            UISettings uiSettings = null,
            InstallSettings installSettings = null,
            RelaunchSwitches relaunchSwitches = null)
        {
            // Missing parts are replaced by empty defaults, so every property is non-null after
            // construction and ToFlags can read members without null checks.
            Command = command;
            GlobalOverrides = overrides ?? new GlobalOverrides();
            UISettings = uiSettings ?? new UISettings();
            InstallSettings = installSettings ?? new InstallSettings();
            RelaunchSwitches = relaunchSwitches ?? new RelaunchSwitches();
        }

        public Command Command { get; }
        public GlobalOverrides GlobalOverrides { get; }
        public UISettings UISettings { get; }
        public InstallSettings InstallSettings { get; }
        public RelaunchSwitches RelaunchSwitches{ get; }

        /// <summary>
        /// Converts the settings back into command line flags for the installer
        /// </summary>
        /// <returns>Installer options</returns>
        public string ToFlags()
        {
            List<string> parameters = new List<string>();

            // Validate has no case here, so a Validate instance produces flags with no command
            // word and would parse back as an error or a different command.
            switch(Command)
            {
                case Command.Install:
                    parameters.Add("install");
                    break;

                case Command.Uninstall:
                    parameters.Add("uninstall");
                    break;

                case Command.Prepare:
                    parameters.Add("prepare");
                    break;
            }

            // Package flags must come straight after the command word, because FindPackage only
            // looks at positions 1 and 2 and FindVMPackage starts scanning at index 1.
            if(Command == Command.Install)
            {
                // The package is written only for Install and Prepare; FindPackage throws when
                // "-package" is absent, so a relaunch of Install or Prepare without a package
                // fails to parse.
                if(!String.IsNullOrEmpty(InstallSettings.Package))
                {
                    parameters.AddRange(new[] { "-package", InstallSettings.Package });
                }

                if (!String.IsNullOrEmpty(InstallSettings.VMPackage))
                {
                    parameters.AddRange(new[] { "-vm-package", InstallSettings.VMPackage });
                }

                if(GlobalOverrides.User)
                {
                    parameters.Add("--user");
                }

                if(GlobalOverrides.PreparedInstall)
                {
                    parameters.Add("--prepared-install");
                }

                if(!String.IsNullOrEmpty(GlobalOverrides.FromVersion))
                {
                    parameters.Add("--from-version=" + GlobalOverrides.FromVersion);
                }

                if(GlobalOverrides.MSStoreInstall)
                {
                    parameters.Add("--msstore");
                }

                if(GlobalOverrides.DisableVersionCheck)
                {
                    parameters.Add("--disable-version-check");
                }

                if(GlobalOverrides.DevBuild)
                {
                    parameters.Add("--dev-build");
                }
            }

            if(Command == Command.Prepare)
            {
                if(!String.IsNullOrEmpty(InstallSettings.Package))
                {
                    parameters.AddRange(new[] { "-package", InstallSettings.Package });
                }

                if (!String.IsNullOrEmpty(InstallSettings.VMPackage))
                {
                    parameters.AddRange(new[] { "-vm-package", InstallSettings.VMPackage });
                }

                // PrepareDir is checked against null, not empty, so an empty value is still
                // written as "--prepare-dir=".
                if(GlobalOverrides.PrepareDir != null)
                {
                    parameters.Add("--prepare-dir=" + GlobalOverrides.PrepareDir);
                }
            }

            if(Command == Command.Uninstall)
            {
                if(GlobalOverrides.KeepDataOnUninstall)
                {
                    parameters.Add("--keep-data");
                }
            }

            // These overrides are written for every command, so they survive a relaunch whatever
            // the command is.
            if(GlobalOverrides.UseDevExistingInstallation)
            {
                parameters.Add("--dev");
            }

            if(GlobalOverrides.InstallationDir != null)
            {
                parameters.Add("--installation-dir=" + GlobalOverrides.InstallationDir);
            }

            if(GlobalOverrides.RegistryKey != null)
            {
                parameters.Add("--registry-key=" + GlobalOverrides.RegistryKey);
            }

            if (!String.IsNullOrEmpty(GlobalOverrides.MigrationUserSid))
            {
                parameters.Add("--migration-user-sid=" + GlobalOverrides.MigrationUserSid);
            }

            if(UISettings.Quiet)
            {
                parameters.Add("--quiet");
            }

            if(UISettings.AutoConfirm)
            {
                parameters.Add("--confirm");
            }

            if(UISettings.Unattended)
            {
                parameters.Add("--unattended");
            }

            if(UISettings.AcceptLicense)
            {
                parameters.Add("--accept-license");
            }

            if(UISettings.NoWindowsContainers)
            {
                parameters.Add("--no-windows-containers");
            }

            if(UISettings.AlwaysRunService)
            {
                parameters.Add("--always-run-service");
            }

            if(UISettings.NoDesktopShortcut)
            {
                parameters.Add("--no-desktop-shortcut");
            }

            if (UISettings.AutoCloseAndStartDocker)
            {
                parameters.Add("--auto-close-and-start-app");
            }

            // Whitespace-only values are dropped here, even though parsing kept them as given.
            if(!String.IsNullOrWhiteSpace(UISettings.BackendMode))
            {
                parameters.Add("--backend=" + UISettings.BackendMode);
            }

            if(!String.IsNullOrWhiteSpace(UISettings.AdminSettings))
            {
                parameters.Add("--admin-settings=" + UISettings.AdminSettings);
            }
            
            if(!String.IsNullOrWhiteSpace(UISettings.AllowedOrg))
            {
                parameters.Add("--allowed-org=" + UISettings.AllowedOrg);
            }

            if(!String.IsNullOrWhiteSpace(UISettings.ProxyHttpMode))
            {
                parameters.Add("--proxy-http-mode=" + UISettings.ProxyHttpMode);
            }

            if(!String.IsNullOrWhiteSpace(UISettings.OverrideProxyHttp))
            {
                parameters.Add("--override-proxy-http=" + UISettings.OverrideProxyHttp);
            }

            if(!String.IsNullOrWhiteSpace(UISettings.OverrideProxyHttps))
            {
                parameters.Add("--override-proxy-https=" + UISettings.OverrideProxyHttps);
            }

            if(!String.IsNullOrWhiteSpace(UISettings.OverrideProxyExclude))
            {
                parameters.Add("--override-proxy-exclude=" + UISettings.OverrideProxyExclude);
            }

            if(!String.IsNullOrWhiteSpace(UISettings.OverrideProxyPAC))
            {
                parameters.Add("--override-proxy-pac=" + UISettings.OverrideProxyPAC);
            }

            if(!String.IsNullOrWhiteSpace(UISettings.OverrideProxyEmbeddedPAC))
            {
                parameters.Add("--override-proxy-embedded-pac=" + UISettings.OverrideProxyEmbeddedPAC);
            }

            if(UISettings.ProxyEnableKerberosNTLM)
            {
                parameters.Add("--proxy-enable-kerberosntlm");
            }

            if(!String.IsNullOrEmpty(UISettings.ErrorFile))
            {
                parameters.Add("--errfile=" + UISettings.ErrorFile);
            }
            
            // Data roots are wrapped in quotes because paths may contain spaces; an empty string
            // still produces a quoted empty value, since only null is skipped.
            if (UISettings.WSLDefaultDataRoot != null)
            {
                parameters.Add("--wsl-default-data-root=\"" + UISettings.WSLDefaultDataRoot + "\"");
            }
            
            if (UISettings.HyperVDefaultDataRoot != null)
            {
                parameters.Add("--hyper-v-default-data-root=\"" + UISettings.HyperVDefaultDataRoot + "\"");
            }
            
            if (UISettings.WindowsContainersDefaultDataRoot != null)
            {
                parameters.Add("--windows-containers-default-data-root=\"" + UISettings.WindowsContainersDefaultDataRoot + "\"");
            }

            // The relaunch switches are written last; parsing finds them anywhere in the list, so
            // their position does not matter.
            if(RelaunchSwitches.IsRelaunchAsAdmin)
            {
                parameters.Add("--relaunch-as-admin");
            }

            if(RelaunchSwitches.RemoveSelf)
            {
                parameters.Add("--remove-self");
            }

            // All parameters are joined through Args.ToString rather than with plain
            // concatenation.
            return Args.ToString(parameters);
        }

        /// <summary>
        /// A new instance is returned and the other parts are shared, not copied. The new
        /// RelaunchSwitches carries only RemoveSelf, so IsRelaunchAsAdmin is reset to false.
        /// </summary>
        public InstallerSettings WithRemoveSelf(bool value = true)
        {
            var switches = new RelaunchSwitches
            {
                RemoveSelf = value
            };

            return new InstallerSettings(Command, GlobalOverrides, UISettings, InstallSettings, switches);
        }

        /// <summary>
        /// Like WithRemoveSelf, this drops the other relaunch switch, so chaining the two keeps
        /// only the last one set.
        /// </summary>
        public InstallerSettings WithRelaunchAsAdmin(bool value = true)
        {
            var switches = new RelaunchSwitches
            {
                IsRelaunchAsAdmin = value
            };

            return new InstallerSettings(Command, GlobalOverrides, UISettings, InstallSettings, switches);
        }

        /// <summary>
        /// Used to see if the arguments contain the quiet command. Used to handle error printing properly.
        /// Does not modify.
        /// </summary>
        /// <param name="args"></param>
        public static bool IsQuiet(IEnumerable<string> args)
        {
            // Contains enumerates args, so this works on any sequence. It matches whole arguments
            // only, ignoring case.
            return args.Contains("--quiet", StringComparer.InvariantCultureIgnoreCase) || args.Contains("-q", StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Parse the arguments that are passed to
        /// this program into a structured format.
        /// Does not modify.
        /// </summary>
        /// <param name="args"></param>
        public static InstallerSettings FromArgs(IList<string> args)
        {
            // A null args list is treated like an empty one, which ParseCommand turns into
            // Install.
            if (args == null) {
                args = Array.Empty<string>();
            }

            var command = ParseCommand(args);

            var overrides = ParseOverrides(args);

            var uiSettings = ParseUISettings(args);
            // Package lookup runs only for Install and Prepare. Other commands get a null
            // InstallSettings, which the constructor replaces with an empty one.
            var installSettings = (command == Command.Install ||
                                   command == Command.Prepare)
                ? ParseInstallSettings(args)
                : null;
            var relaunchSwitches = ParseRelaunchSwitches(args);

            return new InstallerSettings(command, overrides, uiSettings, installSettings, relaunchSwitches);
        }

        private static RelaunchSwitches ParseRelaunchSwitches(IList<string> args)
        {
            return new RelaunchSwitches()
            {
                IsRelaunchAsAdmin = args.Contains("--relaunch-as-admin", StringComparer.InvariantCultureIgnoreCase),
                RemoveSelf = args.Contains("--remove-self", StringComparer.InvariantCultureIgnoreCase)
            };
        }

        private static InstallSettings ParseInstallSettings(IList<string> args)
        {
            var installSettings = new InstallSettings();
            
            installSettings.Package = FindPackage(args);
            installSettings.VMPackage = FindVMPackage(args);

            return installSettings;
        }

        private static string FindVMPackage(IList<string> args)
        {
            // Index 0 is the command word and the value must follow the flag, so the loop stops
            // one before the end. A trailing "-vm-package" gives null. The match is
            // case-sensitive, unlike the double-dash flags.
            for (var i = 1; i + 1 < args.Count; i++)
            {
                if (args[i] == "-vm-package")
                {
                    return args[i + 1];
                }
            }

            return null;
        }

        private static UISettings ParseUISettings(IList<string> args)
        {
            var allowedOrg = Args.GetValue(args, "--allowed-org=");
            var backend = ValidateBackend(Args.GetValue(args, "--backend="));
            var noWindows = args.Contains("--no-windows-containers", StringComparer.InvariantCultureIgnoreCase);

            // A Windows backend needs Windows containers, so the contradictory pair is rejected
            // before any settings are built.
            if (backend == "windows" && noWindows)
            {
                throw new InstallerArgumentException("--no-windows-containers cannot be used with --backend=windows");
            }
            
            return new UISettings
            {
                Quiet = IsQuiet(args),
                AutoConfirm = args.Contains("--confirm", StringComparer.InvariantCultureIgnoreCase),
                Unattended = args.Contains("--unattended", StringComparer.InvariantCultureIgnoreCase),
                AcceptLicense = args.Contains("--accept-license", StringComparer.InvariantCultureIgnoreCase),
                NoWindowsContainers = noWindows,
                AlwaysRunService = args.Contains("--always-run-service", StringComparer.InvariantCultureIgnoreCase),
                AutoCloseAndStartDocker = args.Contains("--auto-close-and-start-app", StringComparer.InvariantCultureIgnoreCase),
                NoDesktopShortcut = args.Contains("--no-desktop-shortcut", StringComparer.InvariantCultureIgnoreCase),
                BackendMode = backend,
                AllowedOrg = allowedOrg,
                AdminSettings = ValidateAdminSettings(Args.GetValue(args, "--admin-settings="), allowedOrg),
                ProxyHttpMode = ValidateProxyHttpMode(Args.GetValue(args, "--proxy-http-mode")),
                OverrideProxyHttp = ValidateProxyAddress(Args.GetValue(args, "--override-proxy-http"), allowCredentials: false),
                OverrideProxyHttps = ValidateProxyAddress(Args.GetValue(args, "--override-proxy-https"), allowCredentials: false),
                OverrideProxyExclude = Args.GetValue(args, "--override-proxy-exclude"),
                OverrideProxyPAC = Args.GetValue(args, "--override-proxy-pac"),
                OverrideProxyEmbeddedPAC = Args.GetValue(args, "--override-proxy-embedded-pac"),
                ProxyEnableKerberosNTLM = args.Contains("--proxy-enable-kerberosntlm", StringComparer.InvariantCultureIgnoreCase),
                ErrorFile = Args.GetValue(args, "--errfile="),
                
                WSLDefaultDataRoot = Args.GetPath(args, "--wsl-default-data-root"),
                HyperVDefaultDataRoot = Args.GetPath(args, "--hyper-v-default-data-root"),
                WindowsContainersDefaultDataRoot = Args.GetPath(args, "--windows-containers-default-data-root"),
                AutoUpdate = args.Contains("--auto-update", StringComparer.InvariantCultureIgnoreCase)
            };
        }

        /// <summary>
        /// Returns null when no admin settings are given. Otherwise it needs an org and JSON with
        /// configurationFileVersion equal to 2, and the JSON is returned unchanged.
        /// </summary>
        private static string ValidateAdminSettings(string v, string org)
        {
            if (string.IsNullOrEmpty(v))
            {
                return null;
            }

            if (string.IsNullOrEmpty(org))
            {
                throw new InstallerArgumentException("--admin-settings requires --allowed-org and you must specify a business tier org");
            }

            Dictionary<string, object> values;
            double version;
            try
            {
                values = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(v);
            }
            catch (Newtonsoft.Json.JsonException e)
            {
                throw new InstallerArgumentException("--admin-settings is not valid JSON: " + e.Message);
            }

            try
            {
                // Any failure, including a missing key or a value that is not numeric, ends up in
                // the catch below. A JSON literal null makes values null, which also lands there.
                // Parsing uses the current culture, so "2.0" can fail where the decimal separator
                // is a comma.
                version = double.Parse(values["configurationFileVersion"].ToString());
            }
            catch
            {
                throw new InstallerArgumentException("no configurationFileVersion key found");
            }

            // Only exactly 2 is accepted; "2.0" parses to 2 and passes, but 2.1 does not. The
            // message reports the expected version, not the one received.
            if (version != 2d)
            {
                throw new InstallerArgumentException(String.Format("configurationFileVersion is currently {0}, check for changes in admin file format", 2d));
            }

            return v;
        }

        private static string ValidateBackend(string v)
        {
            // An empty or missing value is allowed and means no backend was requested. Comparison
            // is case-sensitive.
            if (String.IsNullOrEmpty(v) || v == "hyper-v" || v == "wsl-2" || v == "windows" || v == "docker-vmm")
            {
                return v;
            }

            throw new InstallerArgumentException("invalid --backend flag value: " + v + ", must be hyper-v, windows, wsl-2 or docker-vmm");
        }

        private static GlobalOverrides ParseOverrides(IList<string> args)
        {
            return new GlobalOverrides
            {
                UseDevExistingInstallation = args.Contains("--dev", StringComparer.InvariantCultureIgnoreCase),
                DisableVersionCheck = args.Contains("--disable-version-check", StringComparer.InvariantCultureIgnoreCase),
                DevBuild = args.Contains("--dev-build", StringComparer.InvariantCultureIgnoreCase),
                InstallationDir = Args.GetPath(args, "--installation-dir="),
                PrepareDir = Args.GetPath(args, "--prepare-dir="),
                RegistryKey = Args.GetValue(args, "--registry-key="),
                FromVersion = Args.GetValue(args, "--from-version="),
                KeepDataOnUninstall = args.Contains("--keep-data", StringComparer.InvariantCultureIgnoreCase),
                MSStoreInstall = args.Contains("--msstore", StringComparer.InvariantCultureIgnoreCase),
                User = args.Contains("--user", StringComparer.InvariantCultureIgnoreCase),
                PreparedInstall = args.Contains("--prepared-install", StringComparer.InvariantCultureIgnoreCase),
                MigrationUserSid = Args.GetValue(args, "--migration-user-sid="),
            };
        }

        private static string ValidateProxyHttpMode(string v)
        {
            if (String.IsNullOrEmpty(v) || v == "system" || v == "manual")
            {
                return v;
            }
            throw new InstallerArgumentException("invalid --proxy-http-mode flag value: " + v + ", must be system or manual");
        }

        private static string ValidateProxyAddress(string addr, bool allowCredentials)
        {
            if (String.IsNullOrWhiteSpace(addr))
            {
                return addr;
            }
            addr = addr.Trim();
            if (!addr.StartsWith("http://") && !addr.StartsWith("https://"))
            {
                addr = "http://" + addr;
            }
            Uri uri;
            try
            {
                uri = new Uri(addr);
            }
            catch (UriFormatException)
            {
                throw new InstallerArgumentException("parsing proxy address " + addr);
            }
            if (!allowCredentials && !String.IsNullOrEmpty(uri.UserInfo))
            {
                throw new InstallerArgumentException("proxy address must not include credentials");
            }
            // This is a defensive check. Uri fills in the scheme's default port, such as 80 for
            // http, so an address without an explicit port normally still passes.
            if (uri.Port == -1)
            {
                throw new InstallerArgumentException("proxy " + addr + " has no port");
            }
            return uri.ToString();
        }

        private static Command ParseCommand(IList<string> args)
        {
            if (args.Count == 0)
            {
                // It tells us there are no arguments, so the command is Install.
                return Command.Install;
            }
            else if (String.Equals("install", args[0], StringComparison.InvariantCultureIgnoreCase))
            {
                return Command.Install;
            }
            else if (String.Equals("uninstall", args[0], StringComparison.InvariantCultureIgnoreCase))
            {
                return Command.Uninstall;
            }
            else if (String.Equals("prepare", args[0], StringComparison.InvariantCultureIgnoreCase))
            {
                return Command.Prepare;
            }
            else if (String.Equals("validate", args[0], StringComparison.InvariantCultureIgnoreCase))
            {
                return Command.Validate;
            }
            else if (string.Equals("--relaunch-as-admin", args[0], StringComparison.InvariantCultureIgnoreCase))
            {
                return Command.Install;
            }

            throw new InstallerArgumentException("Unknown command " + args[0]);
        }

        private static string FindPackage(IList<string> args)
        {
            // The package must sit exactly at positions 1 and 2, case-sensitive. It throws a plain
            // Exception rather than InstallerArgumentException.
            if (args.Count > 2 && args[1] == "-package")
            {
                return args[2];
            }

            throw new Exception("Missing package flag");
        }
    }

    // UISettings, GlobalOverrides, InstallSettings and RelaunchSwitches are built from
    // InstallerSettings.cs and RelaunchSwitches.cs, the fuller copies; these stay out of the build.
#if FLAGS_SETTINGS_COPIES
    /// <summary>
    /// Contains instructions about how the UI should present to the user
    /// </summary>
    public class UISettings
    {
        /// <summary>
        /// If the UI is quiet, don't show GUI (but may show error dialogs)
        /// </summary>
        public bool Quiet { get; set; }

        /// <summary>
        /// If Quiet is not specified, this option will cause
        /// the user to not be prompted to confirm and to proceed
        /// with installation without showing the Welcome dialog
        /// </summary>
        public bool AutoConfirm { get; set; }

        /// <summary>
        /// If Unattended is true, the user is informed that installation is happening without prompting for confirmation
        /// </summary>
        public bool Unattended { get; set; }

        /// <summary>
        /// If AcceptLicense is true, the user is not prompted to accept a license agreement
        /// </summary>
        public bool AcceptLicense { get; set; }

        /// <summary>
        /// If true, doesn't allow windows containers
        /// </summary>
        public bool NoWindowsContainers { get; set; }

        /// <summary>
        /// If true, the service runs all the time, not just when Docker ("moby") is running
        /// </summary>
        public bool AlwaysRunService { get; set; }

        /// <summary>
        /// If true, don't create the Docker desktop shortcut
        /// </summary>
        public bool NoDesktopShortcut { get; set;  }

        /// <summary>
        /// Sets the backend mode: "wsl-2", "hyper-v", "windows" or "docker-vmm"
        /// </summary>
        public string BackendMode { get; set; }
        
        /// <summary>
        /// Automatically closes running Docker Desktop instance and relaunches it, if the installer is not able to install
        /// because the files are all in use.
        /// </summary>
        public bool AutoCloseAndStartDocker { get; set; }

        /// <summary>
        /// When logging into an account that is in a business tier, throw an error if the user is
        /// not a member of the org
        /// </summary>
        public string AllowedOrg { get; set; }

        /// <summary>
        /// Set as JSON string, contains the desired settings for the admin-settings file
        /// </summary>
        public string AdminSettings { get; set; }

        /// <summary>
        /// Sets mode for native http proxy support, either 'system' or 'manual'
        /// </summary>
        public string ProxyHttpMode { get; set; }

        /// <summary>
        /// Overrides the HTTP proxy to the supplied value
        /// </summary>
        public string OverrideProxyHttp { get; set; }

        /// <summary>
        /// Overrides the HTTPS proxy to the supplied value
        /// </summary>
        public string OverrideProxyHttps { get; set; }

        /// <summary>
        /// Overrides the proxy exclude hosts
        /// </summary>
        public string OverrideProxyExclude { get; set; }

        /// <summary>
        /// Overrides the PAC file URL
        /// </summary>
        public string OverrideProxyPAC { get; set; }

        /// <summary>
        /// Overrides the embedded PAC file URL
        /// </summary>
        public string OverrideProxyEmbeddedPAC { get; set; }

        /// <summary>
        /// When establishing the connection to the HTTP(S) server support Kerberos and NTLM as an authentication method
        /// </summary>
        public bool ProxyEnableKerberosNTLM { get; set; }

        /// <summary>
        /// Sets the error file path, errors written as JSON
        /// </summary>
        public string ErrorFile { get; set; }
        
        /// <summary>
        /// Data-root paths read with Args.GetPath; ToFlags writes each one back in quotes when it
        /// is not null.
        /// </summary>
        public string WSLDefaultDataRoot { get; set; }
        public string HyperVDefaultDataRoot { get; set; }
        public string WindowsContainersDefaultDataRoot { get; set; }
        
        /// <summary>
        /// Set when the --auto-update flag is given
        /// </summary>
        public bool AutoUpdate { get; set; }
    }

    /// <summary>
    /// Overrides (usually command line given) for the infrastructure or registry
    /// </summary>
    public class GlobalOverrides
    {
        /// <summary>
        /// Use the dev installation instead of the normal one
        /// </summary>
        public bool UseDevExistingInstallation { get; set; }

        /// <summary>
        /// Skips the installer version check
        /// </summary>
        public bool DisableVersionCheck { get; set; }

        /// <summary>
        /// Marks the installation as a development build
        /// </summary>
        public bool DevBuild { get; set; }

        /// <summary>
        /// Overrides the default application directory
        /// </summary>
        public string InstallationDir { get; set; }

        /// <summary>
        /// Determines where the installer will prepare contents
        /// </summary>
        public string PrepareDir { get; set; }

        /// <summary>
        /// Overrides the HKLM Docker Desktop install registry key
        /// </summary>
        public string RegistryKey { get; set; }

        /// <summary>
        /// Used during upgrade to determine version number we're upgrading from
        /// </summary>
        public string FromVersion { get; set; }

        /// <summary>
        /// If true, data won't be deleted during uninstall
        /// </summary>
        public   bool KeepDataOnUninstall { get; set; }

        /// <summary>
        /// If true, this installation is happening from MS Store
        /// </summary>
        public bool MSStoreInstall { get; set; }

        /// <summary>
        /// Install for the current user only, even if running as admin
        /// </summary>
        public bool User { get; set; }

        /// <summary>
        /// If about to install prepared Docker, just complete the things that need to be per-machine
        /// </summary>
        public bool PreparedInstall { get; set; }

        /// <summary>
        /// SID of the user account whose data is to be migrated
        /// </summary>
        public string MigrationUserSid { get; set; }
    }

    /// <summary>
    /// Instructions about the installer should do
    /// </summary>
    public class InstallSettings
    {
        /// <summary>
        /// path to the Docker archive we'll be trying to install
        /// </summary>
        public string Package { get; set; }

        /// <summary>
        /// path to the Docker linuxkit archive we will be trying to install
        /// </summary>
        public string VMPackage { get; set; }
    }

    /// <summary>
    /// Switches for relaunching the installer
    /// </summary>
    public class RelaunchSwitches
    {
        /// <summary>
        /// Switch to specify that the program should relaunch
        /// as admin if it's installing is not per-user.
        /// </summary>
        public bool IsRelaunchAsAdmin { get; set; }

        /// <summary>
        /// Switch to specify if the installer should self remove only if it's
        /// being relaunch as an admin.
        /// </summary>
        public bool RemoveSelf { get; set; }
    }
#endif
}

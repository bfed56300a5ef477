using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Docker.ApiServices.Analytics;
using Docker.ApiServices.EngineStatus;
using Docker.ApiServices.Kubernetes;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.Registries;
using Docker.ApiServices.StateMachines;
using Docker.ApiServices.UserPrompts;
using Docker.ApiServices.VersionPacks;
using Docker.Core;
using Docker.Core.Di;
using Docker.Core.Features;
using Docker.WPF;

namespace Docker.Systray
{
    /// <summary>
    /// The tray icon and its menu; the program's message loop runs on it. The icon follows the
    /// status and the theme (animated while starting). The menu is built anew each time it opens,
    /// so its groups show the current login, clusters, version packs and engine. Its services come
    /// from the container then, as most of them are created after the tray.
    /// </summary>
    public class Systray : ApplicationContext
    {
        private const int NotifyIconTextLength = 63;

        private readonly Singletons _di;
        private readonly NotifyIcon _notifyIcon;
        private readonly ContextMenuStrip _menu = new ContextMenuStrip();
        private readonly ToolStripMenuItem _statusItem = new ToolStripMenuItem { Enabled = false };
        private readonly System.Windows.Forms.Timer _animation = new System.Windows.Forms.Timer { Interval = 150 };
        private readonly SynchronizationContext _ui;
        private readonly ILogger _logger = new Logger(typeof(Systray));
        private Theme _theme;
        private int _frame;

        public Systray(Mediator<ThemeChanged> themeChanged, Singletons di)
        {
            _di = di;
            // The context of this, the UI, thread: creating the menu installs the Windows Forms one
            // where there is none.
            _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            _notifyIcon = new NotifyIcon { ContextMenuStrip = _menu };
            _notifyIcon.DoubleClick += (s, e) => Get<IElectronWindows>().OpenDashboard();
            _menu.Items.Add(_statusItem);
            _menu.Opening += (s, e) =>
            {
                BuildMenu();
                e.Cancel = false;
            };
            _animation.Tick += (s, e) =>
            {
                _frame++;
                UpdateIcon();
            };
            _theme = new Theme(themeChanged.LastValue.Dark, _notifyIcon);
            themeChanged.Register(theme => OnUi(() =>
            {
                _theme = new Theme(theme.Dark, _notifyIcon);
                UpdateIcon();
            }));
            SetStatus(Status.Starting, "Docker Desktop is starting");
            // The icon shows once the message loop runs, so a program that ends before leaves none.
            Application.Idle += ShowIcon;
        }

        internal Status Status { get; private set; }

        /// <summary>
        /// Animates the icon, keeping the status line.
        /// </summary>
        public void StartAnimation()
        {
            SetStatus(Status.Starting, null);
        }

        /// <summary>
        /// A null text keeps the current one.
        /// </summary>
        public void SetStatus(Status status, string text)
        {
            OnUi(() =>
            {
                Status = status;
                if (text != null)
                {
                    _statusItem.Text = text;
                    _notifyIcon.Text = text.Length > NotifyIconTextLength ? text.Substring(0, NotifyIconTextLength) : text;
                }

                _animation.Enabled = status == Status.Starting;
                UpdateIcon();
            });
        }

        public void ShowBalloon(string title, string body, ToolTipIcon icon)
        {
            OnUi(() => _notifyIcon.ShowBalloonTip(5000, title, body, icon));
        }

        /// <summary>
        /// Ends the message loop, and with it the program.
        /// </summary>
        public void Exit()
        {
            OnUi(ExitThread);
        }

        protected override void ExitThreadCore()
        {
            _animation.Stop();
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            base.ExitThreadCore();
        }

        private void UpdateIcon()
        {
            _theme.UpdateIcon(Status, _frame);
        }

        private void ShowIcon(object sender, EventArgs e)
        {
            Application.Idle -= ShowIcon;
            _notifyIcon.Visible = true;
        }

        private void OnUi(Action action)
        {
            _ui.Post(_ => action(), null);
        }

        private T Get<T>() => _di.Get<T>();

        private void BuildMenu()
        {
            _menu.Items.Clear();
            _menu.Items.Add(_statusItem);
            _menu.Items.Add(new ToolStripSeparator());

            // Each group starts where the menu ends when it is created, so each is created when
            // the items before it are in place.
            new DockerHubSystrayGroup(new SystrayDynamicItemGroup(_menu.Items), Get<IRegistry>(), Get<ITrackedSettingsLoader>(),
                Get<IAnalytics>(), Get<IPromptLogin>(), Get<IExperimentalFeatures>()).Load();
            _menu.Items.Add(new ToolStripSeparator());

            var windows = new SystrayDynamicItemGroup(_menu.Items);
            windows.AddItem("Dashboard", () => Get<IElectronWindows>().OpenDashboard());
            windows.AddItem("Settings", () => Get<IElectronWindows>().OpenSettings());
            windows.AddItem("Troubleshoot", () => Get<IElectronWindows>().OpenTroubleshoot());
            windows.AddItem("About Docker Desktop", () => Get<IElectronWindows>().OpenAboutBox());
            _menu.Items.Add(new ToolStripSeparator());

            new KubernetesSystrayGroup(new SystrayDynamicItemGroup(_menu.Items), Get<ISettingsLoader>(), Get<IKubeCtl>(),
                Get<IKubernetesState>(), _logger, Get<IEngineStateHandler>()).PopulateKubeContextMenu();
            if (Get<IEdition>().IsEnterprise())
            {
                new VersionPackSystrayGroup(new SystrayDynamicItemGroup(_menu.Items), Get<IVersionPacksHelper>(),
                    Get<ISystrayNotifications>(), Get<ISettingsLoader>(), Get<IAnalytics>()).PopulateSubmenu();
            }

            // Switch and restart are confirmed first, unless the settings turned their boxes off.
            var engine = new SystrayDynamicItemGroup(_menu.Items);
            if (!Get<IWindowsOsInfo>().IsHome)
            {
                var settingsLoader = Get<ISettingsLoader>();
                var toLinux = settingsLoader.Get().UseWindowsContainers;
                engine.AddItem(toLinux ? "Switch to Linux containers..." : "Switch to Windows containers...", () =>
                {
                    if (toLinux ? SwitchToLinuxContainersBox.ShowConfirm(settingsLoader) : SwitchToWindowsContainersBox.ShowConfirm(settingsLoader))
                    {
                        RunAsync("switch", engines => engines.SwitchDaemonAsync(null));
                    }
                });
            }

            engine.AddItem("Restart", () =>
            {
                if (RestartVmBox.ShowConfirm(Get<ISettingsLoader>()))
                {
                    RunAsync("restart", engines => engines.RestartAsync());
                }
            });
            _menu.Items.Add(new ToolStripSeparator());
            engine = new SystrayDynamicItemGroup(_menu.Items);
            engine.AddItem("Quit Docker Desktop", () => Get<App>().ShutdownAndExit());
        }

        /// <summary>
        /// The engines report their own progress; a failure shows as a warning.
        /// </summary>
        private async void RunAsync(string what, Func<IEngines, Task> action)
        {
            try
            {
                await action(Get<IEngines>());
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to {what}: {e}");
                Get<IBackendExceptionReplier>().Warn(e.Message);
            }
        }
    }
}

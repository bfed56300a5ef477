/*
 * Adds a Kubernetes entry to the systray menu when kubectl is available, and fills its submenu
 * lazily the first time it is opened. The submenu lists kubectl contexts with the current one
 * checked; clicking one switches to that context. Once the initial Kubernetes install has been
 * done, it also shows a start or stop toggle for the local cluster. The loaded flag, shared across
 * drop-down openings, limits this to one successful build. ChangeKubeState flips the stored
 * KubernetesEnabled setting through the Kubernetes state service.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Docker.ApiServices.Kubernetes;
using Docker.ApiServices.EngineStatus;
using Docker.Core;

namespace Docker.Systray
{
    internal class KubernetesSystrayGroup
    {
        public KubernetesSystrayGroup(
            SystrayDynamicItemGroup systray,
            ISettingsLoader settingsLoader,
            IKubeCtl kubeCtl,
            IKubernetesState kubernetesState,
            ILogger logger,
            IEngineStateHandler engineStateHandler)
        {
            _systray = systray;
            _kubeCtl = kubeCtl;
            _settingsLoader = settingsLoader;
            _kubeState = kubernetesState;
            _logger = logger;
            _engineStateHandler = engineStateHandler;
        }

        public void PopulateKubeContextMenu()
        {
            // No Kubernetes item is added at all when kubectl is not available.
            if (_kubeCtl.IsAvailable())
            {
                var rootItem = _systray.AddItem("Kubernetes");
                BuildCtxList(rootItem);
            }
        }

        private void BuildCtxList(ToolStripMenuItem root)
        {
            // A dummy item to make sure the root has something to render
            var loading = root.DropDownItems.Add("Loading...");
            loading.Enabled = false;

            var loaded = false;
            root.DropDownOpened += async (s, a) =>
            {
                if (loaded)
                {
                    return;	// one time rendering.
                }

                // Set before the awaits so that reopening the menu while contexts are still
                // loading does not start a second build.
                loaded = true;

                try
                {
                    string[] ctxList = await _kubeCtl.ListContexts();
                    string current = await _kubeCtl.GetCurrentContext();
                    // The placeholder is removed only after both kubectl calls succeed, so a
                    // failure leaves "Loading..." in place.
                    root.DropDownItems.Clear();

                    var ctxLabel = root.DropDownItems.Add("Context");
                    ctxLabel.Font = new Font(ctxLabel.Font, FontStyle.Bold);
                    ctxLabel.Enabled = false;

                    foreach (string ctx in ctxList)
                    {
                        // Each iteration captures its own ctx, so every item sets the context it
                        // displays.
                        var item = (ToolStripMenuItem)root.DropDownItems.Add(ctx, null, (s2, a2) => { _kubeCtl.SetContext(ctx); });
                        item.Checked = (ctx == current);
                    }

                    // An empty context list still gets the Context header, followed by a disabled
                    // notice.
                    if (ctxList.Length == 0)
                    {
                        var none = root.DropDownItems.Add("No contexts available");
                        none.Enabled = false;
                    }

                    // A separator and toggle
                    root.DropDownItems.Add("-");

                    var settings = _settingsLoader.Get();
                    var enabled = settings.KubernetesEnabled;

                    // The toggle appears only after the first install; its text reflects the
                    // setting read at first open and is not refreshed on later openings.
                    if (settings.KubernetesInitialInstallPerformed)
                    {
                        var toggle = enabled ? root.DropDownItems.Add("Stop local cluster") : root.DropDownItems.Add("Start local cluster");

                        // Disable the toggle when an action is in progress.
                        var status = _kubeState.GetCurrentStoredState();
                        var runningNonSwarmLinux = !settings.UseWindowsContainers && _engineStateHandler.State == EngineState.Running;
                        // Enabled only when no start or stop is in progress and the engine is
                        // Running with Linux containers; for example, Windows containers mode
                        // always disables it.
                        toggle.Enabled = status != KubernetesStatus.Starting && status != KubernetesStatus.Stopping && runningNonSwarmLinux;
                        toggle.Click += ChangeKubeState;
                    }
                }
                catch (Exception e)
                {
                    // Resetting the flag lets the next opening retry the whole build.
                    loaded = false; // retry
                    _logger.Error("Coudn't open kubernetes context menu " + e);
                }
            };
        }

        /// <summary>
        /// Reads the setting again at click time; when turning the cluster off, the orchestrator is
        /// set to swarm before the state change is requested.
        /// </summary>
        private void ChangeKubeState(object sender, object e)
        {
            var settings = _settingsLoader.Get();
            var enabled = settings.KubernetesEnabled;
            if (enabled)
            {
                _kubeState.UpdateDockerConfigOrchestrator("swarm");
            }

            _kubeState.ChangeState(!enabled);
        }

        private readonly SystrayDynamicItemGroup _systray;
        private readonly IKubeCtl _kubeCtl;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IKubernetesState _kubeState;
        private readonly ILogger _logger;

        // Provides access to the engine status to check whether linux
        // containers are running or not.
        private readonly IEngineStateHandler _engineStateHandler;
    }
}

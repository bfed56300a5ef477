/*
 * Adds a Version Selection entry to the systray menu with one item per version pack from the
 * helper, and checks the active pack. Clicking an inactive pack asks for confirmation. It then
 * records an analytics event, shows a switching notification and starts enabling that pack.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.VersionPacks;
using Docker.Core;
using Docker.Core.VersionPacks;
using Docker.WPF;
using Docker.ApiServices.Analytics;

namespace Docker.Systray
{
    public class VersionPackSystrayGroup
    {
        public VersionPackSystrayGroup(SystrayDynamicItemGroup systray, IVersionPacksHelper versionPackHelper, ISystrayNotifications notifications, ISettingsLoader settingsLoader, IAnalytics analytics)
        {
            _systray = systray;
            _versionPackHelper = versionPackHelper;
            _notifications = notifications;
            _settingsLoader = settingsLoader;
            _analytics = analytics;
        }

        public void PopulateSubmenu()
        {
            var versionSelection = _systray.AddItem("Version Selection");
            // The list is read once when the submenu is built, so later pack or activation changes
            // are not shown until it is built again.
            List<VersionPack> packs = _versionPackHelper.ListVersionPacks();

            foreach (VersionPack versionPack in packs)
            {
                VersionPackManifest manifest = versionPack.Manifest;
                ToolStripItem item = versionSelection.DropDownItems.Add(manifest.Label);
                item.Click += (sender, args) =>
                {
                    // do not switch version when the user has clicked on the active version
                    if (((ToolStripMenuItem)item).Checked)
                    {
                        return;
                    }
                    // Declining the confirmation leaves the current version unchanged, with
                    // nothing tracked or notified.
                    if (!SwitchVersionPackBox.ShowConfirm(_settingsLoader))
                    {
                        return;
                    }
                    _analytics.Track(AnalyticEvents.SwitchVersionPackFromSystray);
                    _notifications.Notify("Docker Desktop is switching...", "This will only take a few seconds", NotificationLevel.Success,
                        true, false);
                    // The enable call is not awaited, so the click handler returns while the
                    // switch continues.
                    _versionPackHelper.EnableVersionPackAsync(manifest.Name);
                };
                ((ToolStripMenuItem)item).Checked = versionPack.Activated;
            }
        }

        private readonly SystrayDynamicItemGroup _systray;
        private readonly IVersionPacksHelper _versionPackHelper;
        private readonly ISystrayNotifications _notifications;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IAnalytics _analytics;
    }
}

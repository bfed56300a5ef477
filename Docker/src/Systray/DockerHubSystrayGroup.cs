/*
 * Builds the Docker Hub part of the systray menu inside a SystrayDynamicItemGroup, depending on
 * whether the registry has a signed-in user. Load empties the group and rebuilds it each time, so
 * it can be called again after sign-in or sign-out. When signed out, the group holds one item that
 * tracks the click and opens the login prompt. When signed in, it holds the user name with a
 * submenu for the plan, an optional upgrade, account settings and sign-out.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Docker.ApiServices.Analytics;
using Docker.ApiServices.Registries;
using Docker.ApiServices.UserPrompts;
using Docker.Core.Features;

namespace Docker.Systray
{
    public class DockerHubSystrayGroup
    {
        public DockerHubSystrayGroup(
            SystrayDynamicItemGroup dockerHubGroup,
            IRegistry registry,
            ITrackedSettingsLoader settingsLoader,
            IAnalytics analytics,
            IPromptLogin promptLogin,
            IExperimentalFeatures features)
        {
            _dockerHubGroup = dockerHubGroup;
            _registry = registry;
            _settingsLoader = settingsLoader;
            _analytics = analytics;
            _promptLogin = promptLogin;
            _features = features;
        }

        /// <summary>
        /// Capitalises only the first character, e.g. "pro" becomes "Pro"; null or empty gives an
        /// empty string, so the plan label then reads " Plan".
        /// </summary>
        private string UppercaseFirst(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            char[] a = s.ToCharArray();
            a[0] = char.ToUpper(a[0]);
            return new string(a);
        }

        public void Load()
        {
            // Clearing first keeps repeated loads from stacking duplicate items in the group.
            _dockerHubGroup.Clear();

            if (!_registry.IsLoggedIn)
            {
                var signInMenuItem = _dockerHubGroup.AddItem("Sign in / Create Docker ID...");
                signInMenuItem.Click += (s, a) => { OnLoginToDockerHub(); };
                signInMenuItem.Enabled = true;
                // Returning here leaves the signed-out menu with the sign-in entry only.
                return;
            }

            var userGroup = _dockerHubGroup.AddItem(_registry.UserName);

            // The ProUser feature flag drives both the plan label and the upgrade entry: its Label
            // names the plan and Enabled decides whether Upgrade is left out.
            var isProUser = _features.Get("ProUser");
            var label = UppercaseFirst(isProUser.Label) + " Plan";

            // Add upgrade
            if (isProUser.Enabled)
            {
                var proUser = userGroup.DropDownItems.Add(label);
                proUser.Font = new Font(proUser.Font, FontStyle.Bold);
                // The plan line is bold and disabled so it reads as a header rather than a
                // clickable item.
                proUser.Enabled = false;
            }
            else
            {
                var freeUser = userGroup.DropDownItems.Add(label);
                freeUser.Font = new Font(freeUser.Font, FontStyle.Bold);
                freeUser.Enabled = false;
                var freeItem = userGroup.DropDownItems.Add("Upgrade");
                freeItem.Enabled = true;
                freeItem.Click += (s, a) =>
                {
                    Process.Start("https://hub.docker.com/billing/plan/update");
                    _analytics.Track(AnalyticEvents.ClickUpgrade);
                };
            }

            // Add account setting
            var account = userGroup.DropDownItems.Add("Account Settings");
            account.Enabled = true;
            account.Click += (s, a) => { Process.Start("https://hub.docker.com/settings/general"); };

            // Add log out
            var logOut = userGroup.DropDownItems.Add("Sign Out");
            logOut.Enabled = true;
            logOut.Click += (s, a) => { OnLogout(); };
        }

        private void OnLogout()
        {
            _analytics.Track(AnalyticEvents.ClickLogout);

            // Settings are saved before the registry logout, marking the sign-out as explicit and
            // clearing the active organization.
            _settingsLoader.SaveChanges(s =>
            {
                s.SwarmFederationExplicitlyLoggedOut = true;
                s.ActiveOrganizationName = null;
            });

            _registry.LogOut();
        }

        /// <summary>
        /// Declared async void because it runs from a click handler; the click is tracked before
        /// the prompt opens.
        /// </summary>
        private async void OnLoginToDockerHub()
        {
            _analytics.Track(AnalyticEvents.ClickLogin);

            await _promptLogin.OpenAsync();
        }

        private readonly SystrayDynamicItemGroup _dockerHubGroup;
        private readonly IRegistry _registry;
        private readonly ITrackedSettingsLoader _settingsLoader;
        private readonly IAnalytics _analytics;
        private readonly IPromptLogin _promptLogin;
        private readonly IExperimentalFeatures _features;

        private static readonly Image _userImage;

        // An image that is dynamically loaded 1 time, usuable as Windows Menu Item
        static DockerHubSystrayGroup()
        {
            // Runs once per process, before the type is first used, loading the bitmap from a WPF
            // pack resource stream.
            _userImage = new Bitmap(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Docker.WPF;component/images/DockerHub/Single User.png")).Stream);
        }
    }
}

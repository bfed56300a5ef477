/*
 * Shows Windows toast notifications with yes and no buttons for WSL 2 backend events, then acts on
 * the answer. A shared helper builds each toast from text lines plus the app icon. It completes a
 * task with true only when the yes button activates the toast; a dismissal, a failure or any other
 * activation gives false. On yes, the integration prompt opens the WSL integration settings and
 * the abrupt-stop prompt restarts the engines. The proxy-shutdown prompt returns the answer to its
 * caller.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Docker.ApiServices.StateMachines;
using Docker.ApiServices.UserPrompts;
using Docker.Core;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Docker.WPF {
    public class WSLIntegrationPrompt : IWSLIntegrationPrompt {
        /// <summary>
        /// Invoked on demand rather than in the constructor, once for the stop and once for the
        /// start.
        /// </summary>
        private readonly Func<IEngines> _enginesResolver;

        public WSLIntegrationPrompt(Func<IEngines> enginesResolver) {
            _enginesResolver = enginesResolver;
        }

        /// <summary>
        /// The caller gets no task to await, and control returns to it once the toast is awaited.
        /// </summary>
        public async void Show(IElectronWindows electronWindows) {
            var result = await ShowYesNoNotificationAsync(
                "Enable WSL integration",
                "Cancel",
                "Docker Desktop - WSL Integration",
                "Docker Desktop WSL 2 backend has just started. Do you want to enable integration in your WSL distros?"
            );
            if (result) electronWindows.OpenWSLIntegrationSettings();
        }

        public async void ShowWslDistroAbruptlyStopped() {
            bool result = await ShowYesNoNotificationAsync(
                "Restart",
                "Cancel",
                "Docker Desktop",
                "Docker Desktop WSL 2 backend has stopped unexpectedly. Do you want to restart it?"
            );

            if (result) {
                // A restart is a stop followed by a start, each awaited so the start begins only
                // after the stop completes.
                await _enginesResolver().StopAsync(false);
                await _enginesResolver().StartAsync();
            }
        }

        public Task<bool> ShowProxyShutdownToastAsync(int exitCode, string distroName) {
            return ShowYesNoNotificationAsync("Restart it", "Cancel",
                $"Docker Desktop - {distroName}",
                $"WSL integration with distro {distroName} unexpectedly stopped with exit code {exitCode}. Do you want to restart it?");
        }

        private Task<bool> ShowYesNoNotificationAsync(string yesLabel, string noLabel, params string[] adaptiveTextBlocks) {
            var content = new ToastContent {
                Actions = new ToastActionsCustom {
                    Buttons = {
                        new ToastButton(yesLabel, "yes"),
                        new ToastButton(noLabel, "no"),
                    }
                },

                Visual = new ToastVisual {
                    Language = "en-US",
                    BindingGeneric = new ToastBindingGeneric()
                },
                    
                Duration = ToastDuration.Long
            };
            // Each string becomes its own text line in order, and the first one shows as the toast
            // title.
            foreach (var adaptiveTextBlock in adaptiveTextBlocks) {
                content.Visual.BindingGeneric.Children.Add(new AdaptiveText {
                    Text = adaptiveTextBlock,
                });
            }
            content.Visual.BindingGeneric.Children.Add( new AdaptiveImage {
                HintAlign = AdaptiveImageAlign.Right,
                Source = Path.Combine(Paths.InResourcesDir("tile-icon.png")),
                HintRemoveMargin = false,
                HintCrop = AdaptiveImageCrop.Circle,
                AlternateText = @"Docker Desktop",
            });

            var doc = new Windows.Data.Xml.Dom.XmlDocument();
            var toastString = content.GetContent();
            // Patches the serialized XML so the image carries placement="AppLogoOverride" and
            // shows in the app logo slot instead of inline; every "<image " is matched, and only
            // one image is added.
            toastString = toastString.Replace(
                "<image ",
                "<image placement=\"AppLogoOverride\" "
            );

            doc.LoadXml(toastString);

            var toast = new Windows.UI.Notifications.ToastNotification(doc);

            // Completed by whichever of Activated, Dismissed or Failed fires first; TrySetResult
            // ignores any later event.
            var tcs = new TaskCompletionSource<bool>();

            // Activated fires for button presses and for a tap on the toast body; only the "yes"
            // argument counts as consent, so a body tap gives false.
            toast.Activated += (s, a) => {
                var tappedInfo = a as  Windows.UI.Notifications.ToastActivatedEventArgs;
                var pressedYes = tappedInfo != null && tappedInfo.Arguments == "yes";
                tcs.TrySetResult(pressedYes);
            };
            toast.Dismissed += (s, a) => {
                tcs.TrySetResult(false);
            };
            toast.Failed += (s, a) => {
                tcs.TrySetResult(false);
            };

            // Toasts are raised under this fixed application ID.
            var notifier = Windows.UI.Notifications.ToastNotificationManager.CreateToastNotifier("Docker.DockerForWindows.Settings");

            notifier.Show(toast);

            return tcs.Task;
        }
    }
}

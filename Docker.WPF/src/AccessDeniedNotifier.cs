/*
 * Checks the current user's membership level from an IDockerUsersGroup and reports a refusal.
 * CheckAccess returns true only for Ok. For any other level it takes three texts from GetText,
 * logs them as errors when the command-line options are Unattended or otherwise shows them in a
 * Windows toast, and returns false. The toast is built with ToastContent, serialized, patched as
 * text and loaded into a Windows XmlDocument before it is shown.
 */
using Docker.Core;
using Microsoft.Toolkit.Uwp.Notifications;
using System.IO;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Docker.WPF
{
    public class AccessDeniedNotifier
    {
        Logger _logger;
        IDockerUsersGroup _group;
        CommandLineOptions _commandLineOptions;

        public AccessDeniedNotifier(IDockerUsersGroup group, CommandLineOptions commandLineOptions)
        {
            _logger = new("AccessDeniedNotifier");
            _group = group;
            _commandLineOptions = commandLineOptions;
        }

        (string title, string desc1, string desc2) GetText(MembershipLevel m)
        {
            // Only MustLogOut gets the log-out text; every other level that reaches here, whatever
            // its value, falls to the access-denied text below.
            if (m == MembershipLevel.MustLogOut)
            {
                return ("Docker Desktop - Requires log out", "You need to log out of Windows", "Then your \"docker-users\" membership will be taken into account");
            }
            else
            {
                return ("Docker Desktop - Access denied", "You are not allowed to use Docker", "You must be in the \"docker-users\" group");
            }
        }

        /// <summary>
        /// Return true if access OK
        /// </summary>
        public bool CheckAccess() {
            // The membership is read afresh on each call, so every failing call logs or shows a
            // new toast again.
            var membership = _group.CurrentUserMembership;
            if (membership != MembershipLevel.Ok)
            {
                var (title, desc1, desc2) = GetText(membership);
                if (_commandLineOptions.Unattended)
                {
                    _logger.Error(title);
                    _logger.Error(desc1);
                    _logger.Error(desc2);
                }
                else
                {
                    var toast = new ToastContent()
                    {
                        Duration = ToastDuration.Long,
                        Visual = new ToastVisual()
                        {
                            Language = "en-US",
                            BindingGeneric = new ToastBindingGeneric()
                            {
                                Children =
                                {
                                    new AdaptiveText()
                                    {
                                        Text = title
                                    },
                                    new AdaptiveText()
                                    {
                                        Text = desc1,
                                    },
                                    new AdaptiveText()
                                    {
                                        Text = desc2
                                    },

                                    new AdaptiveImage()
                                    {
                                        Source = Path.Combine(Core.Paths.InResourcesDir("tile-error.png")),
                                        HintRemoveMargin = false,
                                        HintCrop = AdaptiveImageCrop.None,
                                        HintAlign = AdaptiveImageAlign.Left,
                                        AlternateText = "Docker Desktop"
                                    }
                                },
                            }
                        },
                    };

                    var notifier = ToastNotificationManager.CreateToastNotifier("Docker.DockerForWindows.Settings");
                    var doc = new XmlDocument();
                    var contentStr = toast.GetContent();
                    // Adds placement="AppLogoOverride" by plain text replacement, so it goes into
                    // every element whose tag starts exactly with "<image ". With the single
                    // AdaptiveImage above that is one element, which puts the icon in the app-logo
                    // slot.
                    contentStr = contentStr.Replace("<image ", "<image placement=\"AppLogoOverride\" ");
                    // ToastNotification takes a Windows.Data.Xml.Dom.XmlDocument, so the patched
                    // string is loaded into one rather than handed over directly.
                    doc.LoadXml(contentStr);
                    var notification = new ToastNotification(doc);
                    notifier.Show(notification);
                }
                // Show does not wait for the user, so false comes back as soon as the toast is
                // queued.
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}

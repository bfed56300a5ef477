/*
 * Uses Windows toast notifications to ask whether a directory should be shared and to warn about
 * WSL 2 file-sharing performance. PromptUserAsync shows an actionable toast and turns the first
 * activation, dismissal or failure into a boolean through a TaskCompletionSource.
 * WarnWslBadPractice is rate-limited across threads to once per twelve hours and is also
 * suppressed by a saved setting, which its own toast can set. Both toasts are built with the
 * toolkit's ToastContent, and their XML is patched so the image shows as the app logo before it is
 * wrapped in a ToastNotification.
 */
using Docker.ApiServices.UserPrompts;
using Docker.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Docker.WPF
{
  public class PromptShareDirectory : IPromptShareDirectory
  {
      private readonly ISettingsLoader _settingsLoader;
      /// <summary>
      /// Minimum gap between two WSL warnings, enforced in ThrottleBadPractice.
      /// </summary>
      private readonly TimeSpan _throttleTime = TimeSpan.FromHours(12);
      /// <summary>
      /// MinValue lets the first check pass, since the current time minus it exceeds twelve hours.
      /// </summary>
      private DateTime _lastBadPracticeShown = DateTime.MinValue;
      private readonly object _lastBadPracticeShownMutex = new object();
      
      public PromptShareDirectory(ISettingsLoader settingsLoader)
      {
          _settingsLoader = settingsLoader;
      }

      /// <summary>
      /// Returns true and records the time only when more than twelve hours have passed; after a
      /// warning at 08:00, a call at 20:01 passes and one at 19:59 is refused. The read and the
      /// update share one lock, so two concurrent callers cannot both pass.
      /// </summary>
      private bool ThrottleBadPractice()
      {
          var now = DateTime.UtcNow;
          lock (_lastBadPracticeShownMutex)
          {
              if (now - _lastBadPracticeShown > _throttleTime)
              {
                  _lastBadPracticeShown = now;
                  return true;
              }
          }
          
          return false;
      }

      public async Task<bool> PromptUserAsync(string path)
      {
          var toast = CreatePromptNotification(path);
          var tcs = new TaskCompletionSource<bool>();
          
          // Only the button with argument "ok" yields true; clicking Cancel or the toast body
          // yields false.
          toast.Activated += (_, a) => tcs.TrySetResult(
              a is ToastActivatedEventArgs args && args.Arguments == "ok");

          // TrySetResult keeps the first outcome, so a dismissal that follows an activation is
          // ignored.
          toast.Dismissed += (_, a) => tcs.TrySetResult(false);
          toast.Failed += (_, a) => tcs.TrySetResult(false);

          var notifier = ToastNotificationManager.CreateToastNotifier("Docker.DockerForWindows.Settings");
          notifier.Show(toast);

          // Completes only when one of the three events fires, so the caller waits for the user's
          // response.
          return await tcs.Task;
      }

      private ToastNotification CreatePromptNotification(string path)
      {
          var notification = new ToastContent
          {
              Actions = new ToastActionsCustom
              {
                  Buttons =
                  {
                      new ToastButton("Share it", "ok"),
                      new ToastButton("Cancel", "cancel") 
                  }
              },
              Visual = new ToastVisual
              {
                  Language = "en-US",
                  BindingGeneric = new ToastBindingGeneric
                  {
                      Children =
                      {
                          new AdaptiveText
                          {
                              Text = "Docker Desktop - Filesharing"
                          },
                          new AdaptiveText
                          {
                              Text = string.Format("Docker wants to access to {0}.", path)
                          },
                          new AdaptiveText
                          {
                              Text = "Do you want to share it?"
                          },
                          new AdaptiveImage
                          {
                              HintAlign = AdaptiveImageAlign.Left,
                              Source = Path.Combine(Paths.InResourcesDir("tile-icon.png")),
                              HintRemoveMargin = false,
                              HintCrop = AdaptiveImageCrop.None,
                              AlternateText = "Docker Desktop"
                          }
                      }
                  }
              },
              Duration = ToastDuration.Long,
          };

          // This is the Windows Runtime XmlDocument that ToastNotification accepts, not
          // System.Xml.
          var doc = new XmlDocument();

          var content = notification.GetContent();
          // A plain string replace adds AppLogoOverride placement to every "<image " tag (here
          // just the icon), so it shows as the toast's logo and not inline.
          content = content.Replace("<image ", "<image placement=\"AppLogoOverride\" ");

          doc.LoadXml(content);

          return new ToastNotification(doc);
      }

    public void WarnWslBadPractice(string path)
    {
      // The throttle is checked before the setting, so even a call the setting suppresses restarts
      // the twelve-hour window.
      if (!ThrottleBadPractice())
          return;
      
      var settings = _settingsLoader.Get();
      if (settings.SkipWSLMountPerfWarning)
          return;
      
      var notification = new ToastContent
      {
          Actions = new ToastActionsCustom()
          {
              Buttons = {new ToastButton("Close", "close"), new ToastButton("Don't show again", "skip")}
          },
          Visual = new ToastVisual()
          {
              Language = "en-US",
              BindingGeneric = new ToastBindingGeneric
              {
                  Children =
                  {
                      new AdaptiveText
                      {
                          Text = "Docker Desktop - Filesharing",
                          HintStyle = AdaptiveTextStyle.Title
                      },
                      new AdaptiveText
                      {
                          Text = "Docker Desktop has detected that you shared a Windows file into a WSL 2 container, which may perform poorly. Click here for more details."
                      },
                      new AdaptiveText
                      {
                          Text = "Click here to learn more.",
                          HintStyle = AdaptiveTextStyle.BodySubtle
                          
                      },
                      new AdaptiveImage
                      {
                          HintAlign = AdaptiveImageAlign.Left,
                          Source = Path.Combine(Paths.InResourcesDir("tile-icon.png")),
                          HintRemoveMargin = false,
                          HintCrop = AdaptiveImageCrop.None,
                          AlternateText = "Docker Desktop"
                      }
                  }
              }
          },
        Duration = ToastDuration.Long,
      };

      var doc = new XmlDocument();
      
      var content = notification.GetContent();
      content = content.Replace("<image ", "<image placement=\"AppLogoOverride\" ");
      doc.LoadXml(content);

      var toast = new ToastNotification(doc);
      
      // Close does nothing, "Don't show again" saves the skip setting for later calls, and any
      // other activation, such as a click on the body, opens the WSL documentation page.
      void HandleNotificationResponse(ToastNotification _, object a)
      {
          switch (a)
          {
              case ToastActivatedEventArgs args when args.Arguments == "close":
                  break;
              case ToastActivatedEventArgs args when args.Arguments == "skip":
                  _settingsLoader.SaveChanges(s => s.SkipWSLMountPerfWarning = true);
                  break;
              default:
                  Process.Start("https://docs.product.example/desktop/windows/wsl/#develop-with-wsl-2");
                  break;
          }
      }
      
      // Only Activated is handled; a dismissal or failure leaves nothing to do.
      toast.Activated += HandleNotificationResponse;

      var notifier = ToastNotificationManager.CreateToastNotifier("Docker.DockerForWindows.Settings");
      // Returns right after showing; the response arrives later through the handler.
      notifier.Show(toast);
    }
  }
}

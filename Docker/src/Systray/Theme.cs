/*
 * Picks the systray icon for an engine status from one of two ten-frame icon sets, dark or light,
 * chosen at construction. UpdateIcon writes the chosen icon straight onto the NotifyIcon. Callers
 * drive the starting animation by passing an increasing frame counter.
 */
using System.Drawing;
using System.Windows.Forms;
using Docker.Properties;

namespace Docker.Systray
{
    public class Theme
    {
        public Theme(bool dark, NotifyIcon notifyIcon)
        {
            // Each property read builds a new array, so the set is captured once here; a theme
            // change needs a new Theme.
            _animationFrames = dark ? DarkTheme : LightTheme;
            _notifyIcon = notifyIcon;
        }

        public void UpdateIcon(Status status, int currentFrame)
        {
            _notifyIcon.Icon = GetCurrentIcon(status, currentFrame);
        }

        private Icon GetCurrentIcon(Status status, int currentFrame)
        {
            switch (status)
            {
                case Status.Error:
                    // Error uses a single red icon regardless of theme.
                    return Resources.systray_icon_red;

                case Status.Running:
                    return _animationFrames[0];

                case Status.Starting:
                    // The frames run 0 to 5 and back through 4 to 1, so the counter modulo 10
                    // loops smoothly; e.g. a counter of 13 gives index 3, which is frame3.
                    return _animationFrames[currentFrame % _animationFrames.Length];

                case Status.Stopped:
                    // Index 5 holds frame5, the turning point of the animation.
                    return _animationFrames[5];

                default:
                    return _animationFrames[0];
            }
        }

        private Icon[] LightTheme
        {
            get
            {
                // Ten entries mirrored around frame5: the looping animation depends on this order,
                // and Stopped depends on frame5 staying at index 5.
                return new Icon[]
                {
                    Docker.Properties.Resources.systray_icon_win_light_frame0, 
                    Docker.Properties.Resources.systray_icon_win_light_frame1, 
                    Docker.Properties.Resources.systray_icon_win_light_frame2, 
                    Docker.Properties.Resources.systray_icon_win_light_frame3, 
                    Docker.Properties.Resources.systray_icon_win_light_frame4, 
                    Docker.Properties.Resources.systray_icon_win_light_frame5, 
                    Docker.Properties.Resources.systray_icon_win_light_frame4, 
                    Docker.Properties.Resources.systray_icon_win_light_frame3, 
                    Docker.Properties.Resources.systray_icon_win_light_frame2, 
                    Docker.Properties.Resources.systray_icon_win_light_frame1
                };
            }
        }

        private Icon[] DarkTheme
        {
            get
            {
                // Same ten-entry mirrored layout as LightTheme, using the inverted icons.
                return new Icon[]
                {
                    Docker.Properties.Resources.systray_icon_inverted_frame0, 
                    Docker.Properties.Resources.systray_icon_inverted_frame1, 
                    Docker.Properties.Resources.systray_icon_inverted_frame2, 
                    Docker.Properties.Resources.systray_icon_inverted_frame3, 
                    Docker.Properties.Resources.systray_icon_inverted_frame4, 
                    Docker.Properties.Resources.systray_icon_inverted_frame5, 
                    Docker.Properties.Resources.systray_icon_inverted_frame4, 
                    Docker.Properties.Resources.systray_icon_inverted_frame3, 
                    Docker.Properties.Resources.systray_icon_inverted_frame2, 
                    Docker.Properties.Resources.systray_icon_inverted_frame1
                };
            }
        }

        private readonly Icon[] _animationFrames;
        private readonly NotifyIcon _notifyIcon;
    }
}

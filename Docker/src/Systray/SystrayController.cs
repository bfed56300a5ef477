/*
 * Tray status values, plus a theme-change struct whose Dark flag carries the new theme.
 */
namespace Docker.Systray
{
    public enum Status
    {
        Error,
        Stopped,
        Running,
        Starting
    }

    public struct ThemeChanged
    {
        public bool Dark;
    }
}

using System;
using System.Windows.Media.Imaging;

namespace Docker.WPF
{
    /// <summary>
    /// Shown when the administrator settings file cannot be used; the caller then exits.
    /// </summary>
    public static class AdminFileErrorBox
    {
        public static void ShowOk(string description)
        {
            new DialogBox
            {
                Title = "Administrator settings",
                Message = { Text = "The administrator settings file could not be read" },
                Description = description,
                Image = { Source = new BitmapImage(new Uri("Images/msgError.png", UriKind.Relative)) }
            }.ShowOk();
        }
    }
}

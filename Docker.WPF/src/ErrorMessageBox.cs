/*
 * Shows a one-button box titled Error with msgError.png, the caller's message as heading and
 * description as body, and returns nothing.
 */
using System;
using System.Windows.Media.Imaging;

namespace Docker.WPF
{
    public static class ErrorMessageBox
    {
        public static void ShowOk(string message, string description)
        {
            new DialogBox
            {
                Title = "Error",
                Message = { Text = message },
                Description = description,
                Image =
                {
                    Source = new BitmapImage(new Uri("Images/msgError.png", UriKind.Relative))
                }
            }.ShowOk();
        }
    }
}

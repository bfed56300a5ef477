/*
 * Holds two static helper classes. QuitMessageBox has four methods for error boxes that differ in
 * title, heading and buttons. WarnMessageBox shows a one-button warning with the caller's text as
 * body. Only ShowCustom returns a value, the bool from DialogBox.ShowCustom.
 */
using System;
using System.Windows.Media.Imaging;

namespace Docker.WPF
{
    /// <summary>
    /// Only ShowQuit fixes the button label to Quit. The other methods use generic error text, with
    /// an OK button (ShowOk) or caller-supplied labels.
    /// </summary>
    public static class QuitMessageBox
    {
        /// <summary>
        /// Here the title is fixed to a start failure and the caller's message is the heading. In
        /// the other three methods the heading is always "An error occurred" and the caller's text
        /// is the body.
        /// </summary>
        public static void ShowQuit(string message, string description)
        {
            new DialogBox
            {
                Title = "Docker Desktop cannot start",
                Message = { Text = message },
                Description = description
            }.Show("Quit");
        }

        /// <summary>
        /// The caller quits once the box is closed.
        /// </summary>
        public static void ShowOk(string message)
        {
            new DialogBox
            {
                Title = "Error",
                Message = { Text = "An error occurred" },
                Description = message
            }.ShowOk();
        }

        public static void ShowCustomLabel(string message, string label)
        {
            new DialogBox
            {
                Title = "Error",
                Message = { Text = "An error occurred" },
                Description = message
            }.Show(label);
        }

        /// <summary>
        /// okLabel and cancelLabel name the two buttons; the result comes straight from
        /// DialogBox.ShowCustom.
        /// </summary>
        public static bool ShowCustom(string message, string okLabel, string cancelLabel)
        {
            return new DialogBox
            {
                Title = "Error",
                Message = { Text = "An error occurred" },
                Description = message
            }.ShowCustom(okLabel, cancelLabel);
        }
    }

    public static class  WarnMessageBox
    {
        public static void ShowConfirm(string message)
        {
            new DialogBox
            {
                Title = "Warning",
                Message = { Text = "Warning" },
                Description = message,
                Image =
                {
                    Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative))
                }
            }.ShowOk();
        }
    }
}

/*
 * Shows a one-button box with fixed failure title and heading, the caller's description as body,
 * and no image set.
 */
namespace Docker.WPF
{
    public static class InitializationFailureBox
    {
        public static void ShowOk(string description)
        {
            new DialogBox
            {
                Title = "Docker failed to initialize",
                Message = {Text = "Docker failed to initialize"},
                Description = description
            }.ShowOk();
        }
    }
}

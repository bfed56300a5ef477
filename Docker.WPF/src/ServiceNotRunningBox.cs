/*
 * Asks whether to start the service, with the buttons relabeled Start and Quit, and returns the
 * bool from ShowYesNo unchanged; starting the service and any elevation prompt are left to the
 * caller.
 */
using Docker.Core;

namespace Docker.WPF
{
    public static class ServiceNotRunningBox
    {
        public static bool ShowConfirm()
        {
            return new DialogBox
            {
                Title = "Service is not running",
                Message = { Text = "Service is not running" },
                Description = @"Docker Desktop service is not running, would you like to start it? Windows will ask you for elevated access.",
                OkButton =
                {
                    Content = "Start"
                },
                CancelButton =
                {
                    Content = "Quit"
                }
            }.ShowYesNo();
        }
    }
}

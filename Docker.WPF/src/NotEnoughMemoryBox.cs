/*
 * Shows a one-button box with fixed out-of-memory text and no image set; it takes no input and
 * returns nothing, leaving any follow-up to the caller.
 */
namespace Docker.WPF
{
    public static class  NotEnoughMemoryBox
    {
        public static void ShowOk()
        {
            new DialogBox
            {
                Title = "Failed to start Docker Desktop",
                Message = { Text = "Not enough memory to start Docker Desktop" },
                Description = "You are trying to start Docker Desktop but you don't have enough memory.\nFree some memory or change your settings.",
            }.ShowOk();
        }
    }
}

/*
 * Enumerates the console modes the logging code can select between.
 */
namespace Docker.Core.Logging
{
    public enum ConsoleMode
    {
        Quiet,
        Verbose,
        Off,
        None,
        Always
    }
}

namespace Docker
{
    /// <summary>
    /// Raised when the user's default WSL distribution may have changed; it carries no data.
    /// </summary>
    public class DefaultWSLDistroChanged
    {
    }
}

namespace Docker.Core
{
    /// <summary>
    /// An exception that supplies the title and text of the error window itself.
    /// </summary>
    public interface IDisplayableException
    {
        string ErrorWindowTitle { get; }

        string ErrorWindowMessage { get; }
    }
}

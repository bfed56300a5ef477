namespace Docker.Core
{
    /// <summary>
    /// An admin setting: its value, and whether the administrator locked it.
    /// </summary>
    public interface ILockable<T>
    {
        T Value { get; }

        bool ShouldOverride();

        bool CanOverride();
    }
}

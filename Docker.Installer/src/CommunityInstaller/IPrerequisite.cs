namespace CommunityInstaller
{
    /// <summary>
    /// ErrorMessage is only meant for display when IsFullFilled is false.
    /// </summary>
    interface IPrerequisite
    {
        /// <summary>
        ///     Checks if the prerequisite is fulfilled.
        /// </summary>
        bool IsFullFilled { get; }

        /// <summary>
        ///     Error message to display if the prerequisite is not fulfilled.
        /// </summary>
        string ErrorMessage { get; }
    }
}

using System.Threading;
using System.Threading.Tasks;
using CommunityInstaller.Analytics;

namespace CommunityInstaller
{
    /// <summary>
    ///     A step in the installation process.
    /// </summary>
    interface IStep
    {
        /// <summary>
        ///     Where to display logging.
        /// </summary>
        ILog Log { get; set; }

        /// <summary>
        ///     Where to track event.
        /// </summary>
        IAnalytics Analytics { get; set; }

        /// <summary>
        ///     Describes this step.
        /// </summary>
        string Description { get; }

        /// <summary>
        ///     Whether this step is optional to install.
        /// </summary>
        bool IsOptional { get; }

        /// <summary>
        ///     Whether this step is enabled for install.
        /// </summary>
        bool Enabled { get; set; }

        /// <summary>
        ///     Path where to execute the command.
        /// </summary>
        string BasePath { get; set; }

        /// <summary>
        ///     Restriction for OS.
        /// </summary>
        WindowsOSVersionPredicate OSCondition { get; }

        /// <summary>
        ///     Uninstall information - resources that needs to be undone.
        /// </summary>
        UninstallInfo Info { get; set; }

        /// <summary>
        ///     Runs this step.
        /// </summary>
        /// <param name="cancelToken">A cancellation token.</param>
        Task DoAsync(CancellationToken cancelToken);

        /// <summary>
        ///     Undos the effect of Do().
        /// </summary>
        Task UndoAsync();
    }
}

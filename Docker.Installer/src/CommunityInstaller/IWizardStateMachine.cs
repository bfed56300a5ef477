using System.Threading.Tasks;
using System.Threading;

namespace CommunityInstaller
{
    /// <summary>
    ///     When implemented, allows for a more complex user interaction with a visual component.
    /// </summary>
    public interface IWizardStateMachine
    {
        /// <summary>
        ///     Initialize a state machine with a visual callback.
        /// </summary>
        /// <param name="callback"></param>
        void Initialize(IWizardVisualStateCallback callback);

        /// <summary>
        ///     Occurs when the prompt state is selected.
        /// </summary>
        void OnOptionsSelected();

        /// <summary>
        ///     Recieves user input to act upon based on the state.
        /// </summary>
        Task<int> ProcessAsync(CancellationToken cancelToken);

        /// <summary>
        ///     UI title.
        /// </summary>
        string Title { get; }
    }
}

using System;
using System.Collections.Generic;

namespace CommunityInstaller
{
    /// <summary>
    ///     Wizard of steps.
    /// </summary>
    public interface IWizardVisualStateCallback
    {
        /// <summary>
        ///     State machine to run the wizard.
        /// </summary>
        /// <param name="stateMachine"></param>
        void SetStateMachine(IWizardStateMachine stateMachine);

        /// <summary>
        ///     Sets the options to be displayed when the user is prompt for a choice.
        /// </summary>
        /// <param name="options">The user prompt options.</param>
        void SetPromptOptions(IList<PromptOption> options);

        /// <summary>
        ///     Updates the installation progress to the given value.
        /// </summary>
        /// <param name="progress">The current progress.</param>
        void SetProgressState(WizardProgress progress);

        /// <summary>
        ///     Indicates the action was succesfully completed.
        /// </summary>
        /// <param name="version">The version that has been installed.</param>
        /// <param name="message">The formatted message that will appear.</param>
        void SetSuccessMessage(string version, string message);

        /// <summary>
        ///     Indicates the action failed.
        /// </summary>
        /// <param name="version">The version that failed.</param>
        /// <param name="message">The formated message with which to display it.</param>
        /// <param name="details">The error details.</param>
        void SetFailureMessage(string version, string message, string details);

        /// <summary>
        ///     Calls the given delegate when the UI window is closed.
        /// </summary>
        /// <param name="closeAction">The delegate to call when the window is closed.</param>
        void OnClose(Action closeAction);

        /// <summary>
        ///     Hides the visual component. Useful for updating the current state when it is running in a simulator.
        /// </summary>
        void Hide();

        /// <summary>
        ///     Closes the window without asking for confirmation first. Call prior to hiding the window.
        /// </summary>
        void CloseWithoutConfirm();

        /// <summary>
        ///     Shows a modal box with the given message, followed up by a confirm or cancel action.
        /// </summary>
        /// <param name="message">The message to display.</param>
        /// <param name="title">The modal title.</param>
        /// <returns>True if the user selected the given action, false otherwise.</returns>
        bool AskForConfirmation(string message, string title);

        /// <summary>
        ///     Shows a modal box with the given message.
        /// </summary>
        /// <param name="message">The message to display.</param>
        /// <param name="title">The modal title.</param>
        void ShowMessage(string message, string title, bool wait);

        /// <summary>
        ///     Starts the current state.
        /// </summary>
        int Start();
    }

}

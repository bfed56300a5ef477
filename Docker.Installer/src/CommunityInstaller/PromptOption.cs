/*
 * Models an on/off choice shown to the user; the step-backed subclass forwards the flag to the
 * wrapped step instead of storing it.
 */
using System.ComponentModel;

namespace CommunityInstaller
{
    public class PromptOption
    {
        public virtual bool IsEnabled { get; set; }
        public string Title { get; set; }
    }

    internal class StepPromptOption : PromptOption
    {
        private IStep _step;

        public StepPromptOption(IStep step)
        {
            _step = step;
            Title = step.Description;
        }

        /// <summary>
        /// No separate copy is kept: reading or setting IsEnabled goes straight to the step's
        /// Enabled.
        /// </summary>
        public override bool IsEnabled
        {
            get => _step.Enabled;
            set => _step.Enabled = value;
        }
    }
}

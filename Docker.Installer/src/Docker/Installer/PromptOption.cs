/*
 * Titled option with an enabled flag. StepPromptOption reads and writes its wrapped step's Enabled
 * directly, so toggling the option turns that step on or off.
 */
namespace Docker.Installer
{
    public class PromptOption
    {
        public virtual bool IsEnabled { get; set; }
        public string Title { get; set; }
    }

    internal class StepPromptOption : PromptOption
    {
        private readonly IStep _step;

        public StepPromptOption(IStep step)
        {
            _step = step;
            Title = step.Description;
        }

        public override bool IsEnabled
        {
            get { return _step.Enabled; }
            set { _step.Enabled = value; }
        }
    }
}

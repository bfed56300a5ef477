/*
 * Answer from the WSL 2 update prompt: enable WSL 2, and skip the prompt.
 */
namespace Docker.WPF {
    public class UpdateToWSL2PromptResult {
        public bool EnableWSL2 { get; set; }
        public bool SkipPrompt { get; set; }
    }
}

/*
 * Contract for asynchronously asking whether to update to WSL 2, implemented by
 * UpdateToWSL2Prompt.
 */
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.WPF {
    [ImplementedBy(typeof(UpdateToWSL2Prompt))]
    public interface IUpdateToWSL2Prompt {
        Task<UpdateToWSL2PromptResult> AskForUpdateAsync();
    }
}

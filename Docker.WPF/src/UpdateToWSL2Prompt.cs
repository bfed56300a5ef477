/*
 * Shows the WSL 2 dialog on the UI dispatcher and returns its result, or a default result when it
 * is not confirmed.
 */
using System.Threading.Tasks;
using System.Windows;

namespace Docker.WPF
{
  public class UpdateToWSL2Prompt : IUpdateToWSL2Prompt
  {
    public async Task<UpdateToWSL2PromptResult> AskForUpdateAsync()
    {
      return await Application.Current.Dispatcher.InvokeAsync(
        () =>
        {
          var win = new EnableWslDialog();
          return win.ShowDialog() == true ? win.Result : new UpdateToWSL2PromptResult();
        });
    }
  }
}

/*
 * Lets callers open the settings window, optionally passing a panel name that defaults to empty.
 */
namespace Docker.ApiServices.UIShowing
{
	public interface ISettingsWindow
   {
      void Open(string defaultPanelName = "");
   }
}

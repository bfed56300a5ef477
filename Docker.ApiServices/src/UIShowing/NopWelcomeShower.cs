/*
 * Declares showing a welcome with access to settings; the one implementation shown does nothing.
 */
namespace Docker.ApiServices.UIShowing
{
	public interface IWelcomeShower
	{
		void Show(ISettingsWindow settings);
	}

	public class NopWelcomeShower : IWelcomeShower
	{
		public void Show(ISettingsWindow settings)
		{
		}
	}
}

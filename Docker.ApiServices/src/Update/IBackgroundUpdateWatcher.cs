/*
 * Receives a notice when a background job becomes active.
 */
namespace Docker.ApiServices.Update
{
    public interface IBackgroundUpdateWatcher
    {
        void OnBackgroundJobActive();
    }
}

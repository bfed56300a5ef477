/*
 * Carries the new UseCloudCli value that the CLI settings mediator raises after that value
 * changes.
 */
namespace Docker.ApiServices.Services.SettingsServices
{
    public class CliSettingsChanged
    {
        public bool UseCloudCli { get; set; }
    }
}

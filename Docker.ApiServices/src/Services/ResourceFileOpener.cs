/*
 * Opens the bundled license and acknowledgments files from the resources directory in write.exe,
 * then records an analytics event for each.
 */
using Docker.ApiServices.Analytics;
using Docker.Core;

namespace Docker.ApiServices.Services
{
    public class ResourceFileOpener : IResourceFileOpener
    {
        private readonly IAnalytics _analytics;
        private readonly ICmd _cmd;

        public ResourceFileOpener(IAnalytics analytics, ICmd cmd)
        {
            _analytics = analytics;
            _cmd = cmd;
        }
        
        public void OpenAcknowledgments()
        {
            OpenFile(Paths.InResourcesDir("OSS-LICENSES"));
            _analytics.Track(AnalyticEvents.ActionOpenAcknowledgements);
        }
        
        public void OpenLicense()
        {
            OpenFile(Paths.InResourcesDir("LICENSE.rtf"));
            _analytics.Track(AnalyticEvents.ActionOpenLicenseAgreements);
        }
        
        private void OpenFile(string filename)
        {
            // The path is wrapped in quotes so a resources directory containing spaces reaches
            // write.exe as a single argument.
            _cmd.RunWindowed("write.exe", $"\"{filename}\"");
        }
    }
}

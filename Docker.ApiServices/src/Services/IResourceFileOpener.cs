/*
 * Opens the acknowledgments and license resource files. Implemented by ResourceFileOpener.
 */
using Docker.Core.Di;

namespace Docker.ApiServices.Services
{
    [ImplementedBy(typeof(ResourceFileOpener))]
    public interface IResourceFileOpener
    {
        void OpenAcknowledgments();
        void OpenLicense();
    }
}

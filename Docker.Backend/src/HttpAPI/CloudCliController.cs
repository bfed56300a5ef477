/*
 * Handles a POST to cloudcli/toggle by switching which executable the docker.exe link in the bin
 * symlink folder points to; on the enterprise edition it does nothing.
 */
using System.IO;
using Docker.Backend.Utils;
using Docker.Core;
using Docker.Core.BackendAPI;
using System.Web.Http;
using SymlinkUtils = Docker.Backend.Utils.SymlinkUtils;

namespace Docker.Backend.HttpAPI
{
    [RoutePrefix("cloudcli")]
    public class CloudCliController : ApiController
    {
        private readonly IEdition _edition;

        public CloudCliController(IEdition edition)
        {
            _edition = edition;
        }

        [Route("toggle")]
        [HttpPost]
        public void Toggle(UseCloudCliRequest request)
        {
            if (_edition.IsEnterprise())
            {
                // Don't allow on enterprise
                return;
            }

            // Enable links to docker.exe at the resources root; disable links back to
            // bin\com.docker.cli.exe under resources.
            var sourcePath = Path.Combine(
                Paths.ResourcesPath,
                request.Enable ? "docker.exe" : Path.Combine("bin", "com.docker.cli.exe"));
            var target = Path.Combine(Paths.BinSymlinkFolder, "docker.exe");
            SymlinkUtils.CreateSymbolicLink(sourcePath, target, true);

            // The docker entry beside it is relinked on every toggle, whichever way Enable is set.
            var extraSource = Path.Combine(Paths.ResourcesPath, "docker");
            var extraTarget = Path.Combine(Paths.BinSymlinkFolder, "docker");
            SymlinkUtils.CreateSymbolicLink(extraSource, extraTarget, true);
        }
    }
}

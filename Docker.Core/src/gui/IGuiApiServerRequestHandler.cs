/*
 * Turns a deserialized GUI request into an asynchronous response object.
 */
using System.Threading.Tasks;

namespace Docker.Core.gui
{
    public interface IGuiApiServerRequestHandler
    {
        Task<object> ProcessBackendRequest(GuiBackendRequest request);
    }
}

using System.IO.Pipes;

namespace Docker.Core.Pipe
{
    public static class PipeHelper
    {
        /// <summary>
        /// A client stream on a local pipe, not yet connected; the caller connects it.
        /// </summary>
        public static NamedPipeClientStream NewClientStream(string pipeName)
        {
            return new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }
    }
}

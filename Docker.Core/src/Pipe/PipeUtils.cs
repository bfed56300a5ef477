using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Docker.Core.Pipe
{
    /// <summary>
    /// Provides methods to send objects at the other end of the pipe (other process).
    /// </summary>
    public static class PipeUtils
    {
        /// <summary>
        /// Serializes the given object to Json and sends data over the pipe.
        /// </summary>
        /// <param name="pipeName">Name of the pipe to connect to</param>
        /// <param name="message">Message to send to the controller</param>
        ///
        public static async Task Send(string pipeName, object message)
        {
            // Each message opens and closes its own connection.
            using (var stream = PipeHelper.NewClientStream(pipeName))
            {
                // Wait up to 500ms for the other end
                stream.Connect(500);
                await DoSend(stream, message);
            }
        }

        private static async Task DoSend(NamedPipeClientStream stream, object message)
        {
            // Serialize object
            using (var writer = new StringWriter())
            {
                var jsonSerializer = new JsonSerializer();
                jsonSerializer.Serialize(writer, message);
                var data = writer.GetStringBuilder().ToString();
                var payloadBytes = Encoding.UTF8.GetBytes(data);
                // The length prefix is 4 bytes in machine byte order (little-endian on Windows),
                // and the receiver must read it the same way.
                var contentLength = BitConverter.GetBytes(payloadBytes.Length);

                // Send the size of the payload in front of it.
                await stream.WriteAsync(contentLength, 0, contentLength.Length);
                // Send the payload
                await stream.WriteAsync(payloadBytes, 0, payloadBytes.Length);
            }
        }

    }
}

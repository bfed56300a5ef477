// Stand-in for the HttpOverStream library (HTTP/1.1 over named pipes), written from the callers:
// the HTTP/1.1 framing shared by the pipe client and the listener host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace HttpOverStream
{
    /// <summary>
    /// Reads HTTP/1.1 messages from a stream: start lines, header blocks and bodies framed by
    /// Content-Length, chunked encoding or the end of the stream.
    /// </summary>
    public class HttpMessageReader
    {
        private readonly Stream _stream;
        private readonly byte[] _buffer = new byte[16 * 1024];
        private int _start;
        private int _end;
        private Task<int> _pendingRead;

        public HttpMessageReader(Stream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// Starts reading ahead, unless a read is already under way; the task gives the count read,
        /// 0 at the end of the stream. The next read of a line or body takes these bytes first.
        /// The listener host uses it to see a caller go away while its request runs.
        /// </summary>
        public Task<int> ReadAheadAsync()
        {
            if (_pendingRead == null)
            {
                if (_start > 0)
                {
                    Buffer.BlockCopy(_buffer, _start, _buffer, 0, _end - _start);
                    _end -= _start;
                    _start = 0;
                }
                if (_end == _buffer.Length)
                {
                    // Full of unread bytes: the stream is still open.
                    return Task.FromResult(1);
                }
                _pendingRead = _stream.ReadAsync(_buffer, _end, _buffer.Length - _end);
            }
            return _pendingRead;
        }

        private async Task<bool> FillAsync()
        {
            var read = ReadAheadAsync();
            int count;
            try
            {
                count = await read.ConfigureAwait(false);
            }
            finally
            {
                _pendingRead = null;
            }
            _end += count;
            return count > 0;
        }

        /// <summary>Reads one line without its CRLF; null at the end of the stream.</summary>
        public async Task<string> ReadLineAsync()
        {
            var line = new List<byte>();
            while (true)
            {
                if (_start == _end && !await FillAsync().ConfigureAwait(false))
                {
                    if (line.Count == 0)
                    {
                        return null;
                    }
                    throw new EndOfStreamException("The stream ended inside an HTTP line");
                }
                var newline = Array.IndexOf(_buffer, (byte)'\n', _start, _end - _start);
                var stop = newline < 0 ? _end : newline;
                line.AddRange(new ArraySegment<byte>(_buffer, _start, stop - _start));
                if (newline >= 0)
                {
                    _start = newline + 1;
                    if (line.Count > 0 && line[line.Count - 1] == '\r')
                    {
                        line.RemoveAt(line.Count - 1);
                    }
                    return Encoding.ASCII.GetString(line.ToArray());
                }
                _start = _end;
            }
        }

        /// <summary>Reads header lines up to the empty line; "Name: value" pairs in their order.</summary>
        public async Task<List<KeyValuePair<string, string>>> ReadHeadersAsync()
        {
            var headers = new List<KeyValuePair<string, string>>();
            string line;
            while (!string.IsNullOrEmpty(line = await ReadLineAsync().ConfigureAwait(false)))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    throw new InvalidDataException("Malformed HTTP header: " + line);
                }
                headers.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
            }
            if (line == null)
            {
                throw new EndOfStreamException("The stream ended inside the HTTP headers");
            }
            return headers;
        }

        /// <summary>
        /// Reads a body: chunked when Transfer-Encoding says so, else Content-Length bytes, else
        /// (only if readToEnd) everything up to the end of the stream, else nothing.
        /// </summary>
        public async Task<byte[]> ReadBodyAsync(IList<KeyValuePair<string, string>> headers, bool readToEnd)
        {
            var body = new MemoryStream();
            var transferEncoding = GetHeader(headers, "Transfer-Encoding");
            var contentLength = GetHeader(headers, "Content-Length");
            if (transferEncoding != null && transferEncoding.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                while (true)
                {
                    var sizeLine = await ReadLineAsync().ConfigureAwait(false) ?? throw new EndOfStreamException("The stream ended inside a chunked body");
                    var size = long.Parse(sizeLine.Split(';')[0].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    if (size == 0)
                    {
                        await ReadHeadersAsync().ConfigureAwait(false);
                        break;
                    }
                    await CopyAsync(body, size).ConfigureAwait(false);
                    await ReadLineAsync().ConfigureAwait(false);
                }
            }
            else if (contentLength != null)
            {
                await CopyAsync(body, long.Parse(contentLength, CultureInfo.InvariantCulture)).ConfigureAwait(false);
            }
            else if (readToEnd)
            {
                await CopyAsync(body, long.MaxValue).ConfigureAwait(false);
            }
            return body.ToArray();
        }

        private async Task CopyAsync(Stream destination, long count)
        {
            while (count > 0)
            {
                if (_start == _end && !await FillAsync().ConfigureAwait(false))
                {
                    if (count == long.MaxValue)
                    {
                        return;
                    }
                    throw new EndOfStreamException("The stream ended inside an HTTP body");
                }
                var take = (int)Math.Min(count, _end - _start);
                destination.Write(_buffer, _start, take);
                _start += take;
                if (count != long.MaxValue)
                {
                    count -= take;
                }
            }
        }

        /// <summary>The values of a header joined by ", ", or null when absent.</summary>
        public static string GetHeader(IEnumerable<KeyValuePair<string, string>> headers, string name)
        {
            var values = headers.Where(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).ToList();
            return values.Count == 0 ? null : string.Join(", ", values);
        }
    }

    public static class HttpMessageWriter
    {
        /// <summary>Writes the start line, the headers ("Name: v1, v2"), the empty line and the body.</summary>
        public static async Task WriteAsync(Stream stream, string startLine, IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers, byte[] body, CancellationToken cancellationToken)
        {
            var head = new StringBuilder(startLine).Append("\r\n");
            foreach (var header in headers)
            {
                head.Append(header.Key).Append(": ").Append(string.Join(", ", header.Value)).Append("\r\n");
            }
            head.Append("\r\n");
            var bytes = Encoding.ASCII.GetBytes(head.ToString());
            await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            if (body != null && body.Length > 0)
            {
                await stream.WriteAsync(body, 0, body.Length, cancellationToken).ConfigureAwait(false);
            }
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}

using System;
using System.IO;
using System.Text;

namespace Docker.Core
{
    /// <summary>
    /// Hands each line written to it (UTF-8, ending in LF or CRLF) to an action.
    /// </summary>
    public class LineStream : Stream
    {
        private readonly Action<string> _onLine;
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
        private readonly StringBuilder _line = new StringBuilder();

        public LineStream(Action<string> onLine)
        {
            _onLine = onLine;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var chars = new char[_decoder.GetCharCount(buffer, offset, count)];
            _decoder.GetChars(buffer, offset, count, chars, 0);
            foreach (var c in chars)
            {
                if (c != '\n')
                {
                    _line.Append(c);
                    continue;
                }

                _onLine(_line.ToString().TrimEnd('\r'));
                _line.Clear();
            }
        }

        public override void Flush()
        {
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

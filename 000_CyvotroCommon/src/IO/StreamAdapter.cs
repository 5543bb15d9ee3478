/*
 * Forwards each abstract Stream member unchanged to the wrapped stream, so the adapter's
 * capabilities, length, position and exceptions are those of the inner stream. The adapter owns
 * that stream: disposing the adapter disposes it, so a caller must not keep using the inner stream
 * afterwards.
 */
using System.IO;

namespace Cyvotro.Common.IO
{
    /// <summary>
    /// Wraps a platform stream so shared code reads and writes it as a plain Stream.
    /// </summary>
    public class StreamAdapter : Stream
    {
        private readonly Stream stream;

        public StreamAdapter(Stream stream)
        {
            this.stream = stream;
        }

        public override bool CanRead => stream.CanRead;
        public override bool CanSeek => stream.CanSeek;
        public override bool CanWrite => stream.CanWrite;
        public override long Length => stream.Length;
        public override long Position { get => stream.Position; set => stream.Position = value; }
        public override void Flush() => stream.Flush();
        public override int Read(byte[] buffer, int offset, int count) => stream.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => stream.Seek(offset, origin);
        public override void SetLength(long value) => stream.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => stream.Write(buffer, offset, count);

        /// <summary>
        /// The inner stream is released only on an explicit Dispose, where disposing is true. A
        /// call with disposing false touches no other managed object, as the dispose pattern
        /// requires.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                stream.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

// Stand-in for Xceed.Compression (commercial Xceed Streaming Compression for .NET, not served): the members
// 018 RenviLix calls, over System.IO.Compression.DeflateStream. Data written is compressed into the inner
// stream, data read is decompressed from it (deflate format, not Xceed's own stream format).
using System;
using System.IO;
using System.IO.Compression;

namespace Xceed.Compression
{
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }

    /// <summary>Compresses what is written to it into, or decompresses what is read from, the inner stream.</summary>
    public class CompressedStream : Stream
    {
        private readonly Stream inner;
        private DeflateStream deflate;

        public CompressedStream(Stream inner)
        {
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        public override bool CanRead => deflate == null ? inner.CanRead : deflate.CanRead;

        public override bool CanWrite => deflate == null ? inner.CanWrite : deflate.CanWrite;

        public override bool CanSeek => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return Open(CompressionMode.Decompress).Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Open(CompressionMode.Compress).Write(buffer, offset, count);
        }

        public override void Flush()
        {
            deflate?.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Closing the deflate stream writes the last block and closes the inner stream.
                if (deflate != null)
                {
                    deflate.Dispose();
                }
                else
                {
                    inner.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private DeflateStream Open(CompressionMode mode)
        {
            if (deflate == null)
            {
                deflate = new DeflateStream(inner, mode);
            }
            else if ((mode == CompressionMode.Compress) != deflate.CanWrite)
            {
                throw new InvalidOperationException("A CompressedStream either compresses or decompresses.");
            }
            return deflate;
        }
    }
}

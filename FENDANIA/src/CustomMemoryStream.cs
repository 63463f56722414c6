/*
 * Wraps a caller's byte array in a MemoryStream. Read and Seek only forward to the base class, so
 * it behaves exactly like MemoryStream.
 */
using System.IO;

namespace FENDANIA
{
    class CustomMemoryStream : MemoryStream
    {
        public CustomMemoryStream(byte[] buffer) : base(buffer)
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return base.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin loc)
        {
            return base.Seek(offset, loc);
        }
    }
}

/*
 * Thin IStreamWrapper that forwards every member to the stream given at construction.
 */
using System.IO;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.Other
{
    internal class StreamWrapper : IStreamWrapper
    {
        public bool CanSeek => Stream.CanSeek;

        /// <summary>
        /// Stream.Length throws NotSupportedException on non-seekable streams, so callers should
        /// check CanSeek first.
        /// </summary>
        public long Length => Stream.Length;

        public Stream Stream { get; }

        public StreamWrapper(Stream stream)
        {
            Stream = stream;
        }

        public void CopyTo(Stream newStream)
        {
            Stream.CopyTo(newStream);
        }
    }
}

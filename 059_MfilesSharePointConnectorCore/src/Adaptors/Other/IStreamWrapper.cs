/*
 * Abstraction over a Stream that exposes seekability, length, the stream itself and a copy
 * operation.
 */
using System.IO;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.Other
{
    public interface IStreamWrapper
    {
        bool CanSeek { get; }

        long Length { get; }

        Stream Stream { get; }

        void CopyTo(Stream newStream);
    }
}

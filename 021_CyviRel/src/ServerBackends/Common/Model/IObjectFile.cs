/*
 * Describes a file attached to an object: its id and version, title and extension, logical size,
 * language and plain text.
 */
using System;

namespace CyviRel.ServerBackends.Common.Model
{
    public interface IObjectFile
    {
        int Id { get; set; }
        int Version { get; set; }
        string Title { get; set; }
        string Extension { get; set; }
        long LogicalSize { get; set; }
        string Language { get; set; }
        string PlainText { get; set; }

    }
}

/*
 * Describes one file attached to a vault object. FileData holds the raw bytes but is left out of
 * JSON, so only the metadata and plain text are serialized.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace CyviRel.ServerBackends.Common.Model
{
    public class ObjectFile : IObjectFile
    {   
        [Required]
        public int Id { get; set; }

        [Required]
        public int Version { get; set; }

        public string Title { get; set; }

        public string Extension { get; set; }

        public long LogicalSize { get; set; }

        public string Language { get; set;}

        public string PlainText { get; set; }

        [JsonIgnore]
        public byte[] FileData { get; set; }

        /// <summary>
        /// Shows only Id and Version, leaving out the title and content.
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(Id)}={Id}, {nameof(Version)}={Version}";
        }
    }
}

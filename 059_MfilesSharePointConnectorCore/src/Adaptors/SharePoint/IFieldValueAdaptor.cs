using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint
{
    /// <summary>
    /// Represents a field value for an item (file or folder) based on given metadata.
    /// </summary>
    public interface IFieldValueAdaptor
    {
        /// <summary>
        /// Name of the metadata in the given item.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// True if the metadata has a single value, false if multiple.
        /// </summary>
        bool IsSingleValue { get; }

        /// <summary>
        /// If of single value type.
        /// </summary>
        string AsSingleValue { get; }
        
        /// <summary>
        /// As a string array.
        /// </summary>
        IEnumerable<string> AsMultipleValues { get; }
    }
}

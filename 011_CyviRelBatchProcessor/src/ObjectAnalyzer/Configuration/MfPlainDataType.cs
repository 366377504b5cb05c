using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    /// <summary>
    /// Indicates a variable data type for the ActionValue and its display labels
    /// </summary>
    [Serializable]
    [DataContract]
    public enum MfPlainDataType
    {
        /// <summary>
        /// Is Set to a bool value
        /// </summary>
        Boolean,

        /// <summary>
        /// Is Set to a date value
        /// </summary>
        Date,

        /// <summary>
        /// Is Set to an integer value
        /// </summary>
        Integer,
        
        /// <summary>
        /// Is Set to a real value
        /// </summary>
        Real,

        /// <summary>
        /// Is Set to a text value
        /// </summary>
        Text,
    }
}

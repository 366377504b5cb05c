/*
 * Exception for a dotted node reference that cannot be resolved. The reference is included in the
 * message.
 */
using System;
using System.Runtime.Serialization;
using SolviVio.Configuration.JsonEditor;

namespace SolviVio.Configuration.AdminConfigurations
{
    [Serializable]
    public class DomainNodeNotFoundException : Exception
    {
        public DomainNodeNotFoundException(string nodeReference) 
            : base($"Configuration node not found. Reference: {nodeReference}")
        { }

        /// <summary>
        /// Serialization constructor that a [Serializable] exception needs so it can be rebuilt
        /// when deserialized.
        /// </summary>
        protected DomainNodeNotFoundException(SerializationInfo info, StreamingContext context) 
            : base(info, context)
        {
        }
    }
}

using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Interfaces.Domain;
using Newtonsoft.Json;
using System;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain
{
    /// <summary>
    /// Generic class for storing both a semi-strongly-typed value or value source.
    /// </summary>
    /// <typeparam name="TValueType"></typeparam>
    [Serializable, DataContract, JsonConverter(typeof(ValueOrValueSourceJsonConverter))]
    public class ValueOrValueSource<TValueType>
        : IValueOrValueSource
    {
        /// <summary>
        /// Whether a source is defined or not. 
        /// </summary>
        public bool HasSource => Source != null;

        /// <summary>
        /// A default value counts as absent, e.g. 0 for an int or false for a bool gives HasValue
        /// false even when set explicitly.
        /// </summary>
        public bool HasValue => !Object.Equals(Value, default(TValueType));

        /// <summary>
        /// The source definition if defined.
        /// </summary>
        public SourceDefinition Source { get; set; } = null;

        private object value = null;

        /// <summary>
        /// The value, or null if <see cref="HasValue"/> is <c>false</c>. 
        /// This is the same as <see cref="TypedValue"/>, but has redefined type.
        /// </summary>
        public object Value
        {
            get => this.value;
            set
            {
                // Rejects values whose runtime type cannot be assigned to TValueType, so only
                // values that TypedValue can return are stored.
                if(value == null || value is TValueType)
                {
                    this.value = value;
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// The value, or null if <see cref="HasValue"/> is <c>false</c>. 
        /// This is the same as <see cref="Value"/>, but has strong type.
        /// </summary>
        public TValueType TypedValue
        {
            get => (TValueType)Value;
            set
            {
                // Bypasses the type check in Value, so this setter always succeeds.
                this.value = value;
            }
        }
    }
}

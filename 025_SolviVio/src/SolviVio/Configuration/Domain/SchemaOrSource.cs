using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Interfaces.Domain;
using Newtonsoft.Json;
using System;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain
{
    /// <summary>
    /// Overridden class for storing both schema and source.
    /// </summary>
    [Serializable, DataContract, JsonConverter(typeof(ValueOrValueSourceJsonConverter))]
    public class SchemaOrSource
        : ValueOrValueSource<JsonEditor.Schema>
    {
        /// <summary>
        /// Allow implicit casting of <see cref="JsonEditor.Schema"/> objects to <see cref="SchemaOrSource"/> objects.
        /// </summary>
        /// <param name="schema">The schema, or null to return null.</param>
        public static implicit operator SchemaOrSource(JsonEditor.Schema schema)
            => new SchemaOrSource()
            {
                TypedValue = schema
            };

        /// <summary>
        /// Allow implicit casting of <see cref="SourceDefinition"/> objects to <see cref="SchemaOrSource"/> objects.
        /// </summary>
        /// <param name="sourceDef">The source definition structure, or null to return null.</param>
        public static implicit operator SchemaOrSource(SourceDefinition sourceDef)
            => new SchemaOrSource()
            {
                Source = sourceDef
            };

        /// <summary>
        /// Allow implicit casting of <see cref="Source"/> objects to <see cref="SchemaOrSource"/> objects.
        /// </summary>
        /// <param name="source">The source definition, or null to return null.</param>
        public static implicit operator SchemaOrSource(Source source)
            => new SchemaOrSource()
            {
                Source = new SourceDefinition() { Source = source }
            };
    }
}

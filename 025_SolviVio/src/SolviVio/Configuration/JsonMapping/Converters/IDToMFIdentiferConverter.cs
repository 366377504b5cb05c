/*
 * Copies onto the target any non-undefined value the helper finds under "-OriginalReferences" for
 * the source. Otherwise the target is left as it is, and no ID lookup happens in this direction.
 * Resolver, Type and WriteIdAsString are only passed on to the inverse MFIdentiferToIDConverter.
 */
using Newtonsoft.Json.Linq;
using System;

namespace SolviVio.Configuration.JsonMapping.Converters
{
    public class IDToMFIdentiferConverter : IJsonValueConverter
    {
        public IMFIdentiferResolver Resolver { get; private set; }

        public Type Type { get; private set; }

        public bool WriteIdAsString { get; set; } = false;

        /// <summary>
        /// The vault overload wraps the vault in an MFIdentiferResolver.
        /// </summary>
        public IDToMFIdentiferConverter(MFilesAPI.Vault vault, Type type) : this(new MFIdentiferResolver(vault), type)
        { }

        public IDToMFIdentiferConverter(IMFIdentiferResolver resolver, Type type)
        {
            // Both the resolver and the type are required, and a null for either throws
            // ArgumentNullException.
            if (resolver == null)
                throw new ArgumentNullException(nameof(resolver));
            if (type == null)
                throw new ArgumentNullException(nameof(type));

            this.Resolver = resolver;
            this.Type = type;
        }

        public void ConvertValue(JToken sourceValue, JToken targetValue)
        {
            var helper = new JObjectHelper();

            if (helper.TryFindOriginalValue(sourceValue, out var originalValue, "-OriginalReferences") &&
                originalValue.Type != JTokenType.Undefined)
            {
                helper.ReplaceValue(targetValue, originalValue);
            }
        }

        public IJsonValueConverter Invert()
        { 
            return new MFIdentiferToIDConverter(Resolver, Type) { WriteIdAsString = this.WriteIdAsString };
        }
    }
}

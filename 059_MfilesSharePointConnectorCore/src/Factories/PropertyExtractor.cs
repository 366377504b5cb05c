/*
 * Turns each SharePoint field value into a text property named after the field, in input order.
 * Multi-valued fields are flattened with ", ", so values "A" and "B" become "A, B".
 */
using CyviRel.Extensibility.ExternalRepositories;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using System.Linq;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public class PropertyExtractor : IPropertyExtractor
    {
        public PropertyValueCollection ExtractProperties(System.Collections.Generic.IEnumerable<IFieldValueAdaptor> fieldValues)
        {
            var properties = new PropertyValueCollection();

            foreach (IFieldValueAdaptor fieldValue in fieldValues)
            {
                var value = fieldValue.IsSingleValue ? fieldValue.AsSingleValue : string.Join(", ", fieldValue.AsMultipleValues);
                properties.Add(new TextPropertyValue(fieldValue.Name, value));
            }

            return properties;
        }
    }
}

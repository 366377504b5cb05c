using System.Linq;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.Logging
{
    public static partial class ObjectDescriptions
    {
        /// <summary>
        /// Lists the properties as "name: value" pairs, e.g. "Properties (2): Title: Report, Size: 10".
        /// </summary>
        private static string DescribeObjectDataProperties(object objectToDescribe)
        {
            var properties = (PropertyValueCollection)objectToDescribe;
            return $"Properties ({properties.Count}): " + string.Join(", ", properties.Select(p => $"{p.PropertyName}: {p.DisplayValue}"));
        }
    }
}

using Microsoft.SharePoint.Client;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint
{
    /// <summary>
    /// An adaptor for <see cref="Microsoft.SharePoint.Client.FieldValue"/> class.
    /// </summary>
    public class OnlineFieldValueAdaptor : IFieldValueAdaptor
    {
        private readonly List<string> _values;

        /// <summary>
        /// Returns the name of the field.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Returns true if the field contains single value, and false if it contains multiple values.
        /// </summary>
        public bool IsSingleValue { get { return _values.Count() == 1; } }

        /// <summary>
        /// Formats the vaue if the field contains single value, otherwise null.
        /// </summary>
        public string AsSingleValue { get { if (!IsSingleValue) return null; return _values[0]; } }

        /// <summary>
        /// Returns all values of the field.
        /// </summary>
        public IEnumerable<string> AsMultipleValues { get { return _values; } }

        public OnlineFieldValueAdaptor(string name, object value)
        {
            this.Name = name;
            this._values = ConvertValue(value);
        }

        /// <summary>
        /// Maps a raw field value to display strings. A single lookup value gives one entry, and a
        /// lookup array gives one entry per element. An empty array gives no values, so
        /// IsSingleValue is false and AsSingleValue is null. Any other value gives its ToString(),
        /// and a null value throws here.
        /// </summary>
        private List<string> ConvertValue(object value)
        {
            var valueRef = value as Microsoft.SharePoint.Client.FieldLookupValue;
            var masterOptions = value as Microsoft.SharePoint.Client.FieldLookupValue[];
            var results = new List<string>();

            if (valueRef != null)
            {
                results.Add(valueRef.LookupValue);
            }
            else if (masterOptions != null)
            {
                results = masterOptions.Select(v => v.LookupValue).ToList();
            }
            else
            {
                results.Add(value.ToString());
            }

            return results;
        }
    }
}

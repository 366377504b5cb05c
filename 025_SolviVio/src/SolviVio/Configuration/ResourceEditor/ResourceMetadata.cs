using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolviVio.Configuration.ResourceEditor
{
    /// <summary>
    /// Defines resource metadata.
    /// 
    /// This collection is serialized as a dictionary which seems to match nicely with data passed to/from the client.
    /// </summary>
    public class ResourceMetadata : Dictionary<string, string>
    {
        /// <summary>
        /// Reserved keys.
        /// </summary>
        public class ReservedKeys
        {
            /// <summary>
            /// Represents the identity key.
            /// </summary>
            public const string Id = "id";

            /// <summary>
            /// Represents the name key.
            /// </summary>
            public const string Name = "name";

            /// <summary>
            /// Represents the content type key.
            /// </summary>
            public const string ContentType = "contentType";

            /// <summary>
            /// Represents the size key.
            /// </summary>
            public const string Size = "size";

            /// <summary>
            /// Represents the creation timestamp key.
            /// </summary>
            public const string Created = "created";

            /// <summary>
            /// Represents the key holding the value of who created the resource.
            /// </summary>
            public const string CreatedBy = "createdBy";

            /// <summary>
            /// Represents the modification timestamp key.
            /// </summary>
            public const string Modified = "modified";

            /// <summary>
            /// Represents the key holding the value of who modified the resource.
            /// </summary>
            public const string ModifiedBy = "modifiedBy";
        }

        /// <summary>
        /// Current resource contents id.
        /// </summary>
        public string Id { get => GetValue(ReservedKeys.Id); set => SetValue(ReservedKeys.Id, value); }

        /// <summary>
        /// Current resource contents name.
        /// </summary>
        public string Name { get => GetValue(ReservedKeys.Name); set => SetValue(ReservedKeys.Name, value); }

        /// <summary>
        /// Current resource contents' content type.
        /// </summary>
        public ResourceContentType ContentType
        {
            get
            {
                var res = ResourceContentType.Undefined;
                // Unknown or missing values leave ContentType as Undefined because TryParse resets
                // the output on failure.
                Enum.TryParse(GetValue(ReservedKeys.ContentType), out res);
                return res;
            }

            set
            {
                SetValue(ReservedKeys.ContentType, value.ToString());
            }
        }

        /// <summary>
        /// Current resource contents' size.
        /// </summary>
        public long? Size { get => GetLong(ReservedKeys.Size); set => SetLong(ReservedKeys.Size, value); }

        /// <summary>
        /// Timestamp when the resource was created.
        /// </summary>
        public DateTime? Created { get => GetDate(ReservedKeys.Created); set => SetDate(ReservedKeys.Created, value); }

        /// <summary>
        /// Represents the user acting as author when this resource was created.
        /// </summary>
        public string CreatedBy { get => GetValue(ReservedKeys.CreatedBy); set => SetValue(ReservedKeys.CreatedBy, value); }

        /// <summary>
        /// Timestamp of this resource's last modification.
        /// </summary>
        public DateTime? Modified { get => GetDate(ReservedKeys.Modified); set => SetDate(ReservedKeys.Modified, value); }

        /// <summary>
        /// Represents the user acting as author when the last modification has been performed.
        /// </summary>
        public string ModifiedBy { get => GetValue(ReservedKeys.ModifiedBy); set => SetValue(ReservedKeys.ModifiedBy, value); }

        /// <summary>
        /// Gets a value from the dictionary.
        /// </summary>
        /// <param name="key">Key to get.</param>
        /// <returns>The set value; null otherwise.</returns>
        public string GetValue(string key)
        {
            string val = null;
            // Missing keys return null instead of throwing like the indexer does.
            if (this.TryGetValue(key, out val))
                return val;

            return null;
        }

        /// <summary>
        /// Sets a value in the dictionary.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value; if null value, then removed.</param>
        public void SetValue(string key, string value)
        {
            // Assigning null deletes the key, so serialized metadata never holds null values.
            if (value == null)
            {
                this.Remove(key);
                return;
            }

            this[key] = value;
        }

        /// <summary>
        /// Gets a numeric value.
        /// </summary>
        /// <param name="key">Key to get.</param>
        /// <returns>The value if set and set as numeric value; null otherwise.</returns>
        public long? GetLong(string key)
        {
            string val = null;
            long lVal;
            // A present but non-numeric value reads as null, the same as an absent one.
            if (this.TryGetValue(key, out val) && long.TryParse(val, out lVal))
                return lVal;

            return null;
        }

        /// <summary>
        /// Sets a numeric value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value; if value is null, then removes the key.</param>
        public void SetLong(string key, long? value)
        {
            if (value == null)
            {
                this.Remove(key);
                return;
            }

            this[key] = value.Value.ToString();
        }

        /// <summary>
        /// Gets a date value.
        /// </summary>
        /// <param name="key">Key to get.</param>
        /// <returns>The date in universal time.</returns>
        public DateTime? GetDate(string key)
        {
            string val = null;
            DateTime dtVal;
            // Parsing uses the current culture and local time, then converts to UTC; a value
            // ending in "Z" round-trips to the same instant.
            if (this.TryGetValue(key, out val) && DateTime.TryParse(val, out dtVal))
                return dtVal.ToUniversalTime();

            return null;
        }

        /// <summary>
        /// Sets a date value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The date value; null value removes key.</param>
        public void SetDate(string key, DateTime? value)
        {
            if (value == null)
            {
                this.Remove(key);
                return;
            }

            // Stored in UTC with millisecond precision, e.g. 2:05:07.123 PM UTC becomes
            // "...T14:05:07.123Z"; an Unspecified Kind is treated as local time by
            // ToUniversalTime.
            this[key] = value.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Serializes the instance to string.
        /// </summary>
        /// <returns>The serialized string.</returns>
        public string Serialize()
        {
            // Serialized as a plain JSON object of string pairs, since the class is a dictionary.
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Deserializes a resource data instance from string.
        /// </summary>
        /// <param name="data">The string to deserialize.</param>
        /// <returns>Deserialized instance.</returns>
        public static ResourceMetadata Deserialize(string data)
        {
            // JSON values must be strings or convertible to them, and invalid text throws.
            return JsonConvert.DeserializeObject<ResourceMetadata>(data);
        }
    }
}

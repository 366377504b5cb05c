/*
 * Collection adaptor for multi-select lookups, holding LookupJA elements. TryAdapt normalizes
 * several input shapes into a LookupsJA. LoadApiObject replaces the contents from an API Lookups,
 * and ToApiObject converts each element in order into a new LookupsClass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolviVio.Configuration.JsonAdaptor
{
    [Serializable]
    [JsonConfEditor(TypeEditor = "multiselectLookups")]
    public class LookupsJA
        : MFJsonCollectionAdaptor<MFilesAPI.Lookups, LookupJA, MFilesAPI.Lookup>
    {

        public LookupsJA() : base()
        {
        }

        public LookupsJA(MFilesAPI.Lookups lookups)
            : base (lookups)
        {
        }

        /// <summary>
        /// Check order matters. JArray comes before the generic enumerable branch; strings and
        /// other JTokens skip that branch; whatever remains is tried as a single lookup.
        /// </summary>
        public static bool TryAdapt(object value, out LookupsJA lookups)
        {
            lookups = null;
            if (value is LookupsJA)
            {
                lookups = (LookupsJA)value;
            }
            else if (value is MFilesAPI.Lookups)
            {
                lookups = new LookupsJA((MFilesAPI.Lookups)value);
            }
            else if (value is JArray)
            {
                lookups = ((JArray)value).ToObject<LookupsJA>();
            }
            else if (!(value is string) && !(value is JToken) && typeof(System.Collections.IEnumerable).IsAssignableFrom(value.GetType()))
            {
                // Handles any other enumerable, such as a list of ints, by adapting each element
                // in turn.
                lookups = new LookupsJA();
                foreach (object item in ((System.Collections.IEnumerable)value))
                {
                    LookupJA temp;
                    if (LookupJA.TryAdapt(item, out temp))
                    {
                        lookups.Add(temp);
                    }
                    else
                    {
                        // One element that cannot be adapted fails the whole conversion.
                        return false;
                    }
                }
            }
            else
            {
                // A single value such as 7 becomes a one-element list holding lookup 7.
                LookupJA lookup;
                if (LookupJA.TryAdapt(value, out lookup))
                {
                    lookups = new LookupsJA();
                    lookups.Add(lookup);
                }
                else
                {
                    return false;
                }
            }

            return true;
        }


        public override void LoadApiObject(MFilesAPI.Lookups lookups)
        {
            if (lookups == null) throw new ArgumentNullException("lookups");

            // Clears first, so loading replaces the contents instead of appending.
            this.Clear();

            foreach (MFilesAPI.Lookup lookup in lookups)
            {
                this.Add(new LookupJA(lookup));
            }
        }
        public override Lookups ToApiObject(Vault vault = null)
        {
            return this.ToApiObject(vault, false);
        }
        public Lookups ToApiObject(Vault vault, bool negateGroups)
        {
            var lookups = new LookupsClass();

            foreach (var item in this)
            {
                // Each element is added with index -1, in enumeration order, with negateGroups
                // passed through.
                lookups.Add(-1, item.ToApiObject(vault, negateGroups));
            }

            return lookups;
        }
    }
}

/*
 * A null or empty Target lets ObjectToArrayMapper apply the attribute to any mapping target.
 */
using System;

namespace SolviVio.Configuration.JsonMapping
{
    public class MapObjectToArrayAttribute : Attribute
    {
        public string Target { get; set; }

        public MapObjectToArrayAttribute(string target = null)
        {
            Target = target;
        }
    }
}

/*
 * Plain list of updated object version responses, created empty or from any sequence.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class UpdatedObjectVersionDataResponseCollection : Collection<UpdatedObjectVersionDataResponse>
    {
        public UpdatedObjectVersionDataResponseCollection()
        {
        }

        /// <summary>
        /// ToList runs the sequence once and wraps the new list; a null sequence throws.
        /// </summary>
        public UpdatedObjectVersionDataResponseCollection(IEnumerable<UpdatedObjectVersionDataResponse> items)
            : base(items.ToList())
        {
        }
    }
}

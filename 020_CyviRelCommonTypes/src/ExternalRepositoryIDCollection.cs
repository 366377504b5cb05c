using System.Collections.ObjectModel;

namespace CyviRel.Common.Types
{
    /// <summary>
    /// A collection of <see cref="ExternalRepositoryID"/>-objects.
    /// </summary>
    public class ExternalRepositoryIDCollection : Collection<ExternalRepositoryID>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ExternalRepositoryIDCollection()
            : base()
        {
        }
    }
}

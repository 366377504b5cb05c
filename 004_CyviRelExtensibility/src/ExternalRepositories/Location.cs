using System;
using System.Linq;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// A structure that identifies a specific folder in a repository as well as path information to locate the folder in a tree view.
    /// </summary>
    /// <remarks>
    /// <para>The name of a location is used in the UI to refer to a location.</para>
    /// </remarks>
    [Serializable]
    public class Location
    {
        /// <summary>
        /// The path must hold at least one folder, so ToString can always use the last folder; a
        /// null path throws.
        /// </summary>
        public Location( RepositoryPath path, string name, string iconId = null )
        {
            if (path.Folders.Count < 1)
                throw new ArgumentException("The path must contain at least the root folder.");
            Name = name;
            Path = path;
            IconId = iconId;
        }

        public override string ToString()
        {
            // Example: folders root,a,b with name Docs gives "[b's id: Docs]".
            return "[" + Path.Folders.Last().Id + ": " + Name + "]";
        }

        public string Name { get; set; }

        public RepositoryPath Path { get; set; }

        public string IconId { get; set; }

        /// <summary>
        /// Only the path is checked; Name and IconId may be null.
        /// </summary>
        public bool IsValid()
        {
            if (!Path.IsValid())
                return false;

            return true;
        }


    }
}

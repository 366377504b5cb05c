namespace CyviRel.Common.Types.Acl
{
    using CyviRel.Common.Types.Attributes;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// A collection of access control entry instances.
    /// </summary>
    [NativeType("CMF_AccessControlEntryArray", ArrayItemsName= "Aces")]
    public class AccessControlEntryCollection : Collection<AccessControlEntry>
    {
        public AccessControlEntryCollection()
        {
        }

        /// <summary>
        /// Private so that only the Empty instance can wrap a supplied list.
        /// </summary>
        private AccessControlEntryCollection(IList<AccessControlEntry> list) : base(list)
        { }

        /// <summary>
        /// An empty, read-only collection.
        /// </summary>
        /// <remarks>
        /// Should be used whenever the collection need not change. This helps
        /// prevent unnecessary object creation.
        /// </remarks>
        public static readonly AccessControlEntryCollection Empty
            = new AccessControlEntryCollection(
                    new AccessControlEntryCollection(
                        new List<AccessControlEntry>().AsReadOnly()));
    }
}

using System.Runtime.Serialization;
using SolviVio.AppTasks;

namespace CyviRel.NewOutlook.VaultApplication.Data
{
    /// <summary>
    /// A task directive carrying one item of any JSON-serializable type.
    /// </summary>
    [DataContract]
    public class GenericTaskDirective<T> : TaskDirective
    {
        [DataMember]
        public T Item1 { get; set; }

        public GenericTaskDirective()
        {
        }

        public GenericTaskDirective(T item1)
        {
            Item1 = item1;
        }
    }

    /// <summary>
    /// What the category tagging and group resolution tasks work on.
    /// </summary>
    public class CategoryTaggingInfo
    {
        public string InternetMessageId { get; set; }

        public string[] Mailboxes { get; set; }

        public int ObjId { get; set; }
    }
}

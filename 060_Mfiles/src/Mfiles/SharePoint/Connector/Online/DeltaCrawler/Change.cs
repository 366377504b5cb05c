using System;
using Microsoft.SharePoint.Client;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    /// <summary>
    /// Connector-side form of a SharePoint change log entry, keeping only the fields the delta
    /// crawler reads.
    /// </summary>
    public abstract class Change : IChange
	{
        public abstract string ObjectIdentifier { get; }

        /// <summary>
        /// Gets the change token
        /// </summary>
        public string ChangeToken { get; }

        /// <summary>
        /// Time when this change occurred
        /// </summary>
        public DateTime Time { get; }

        /// <summary>
        /// Id of the web containing the changed file
        /// </summary>
        public Guid WebId { get; }

        /// <summary>
        /// Type of the change
        /// </summary>
        public ChangeType ChangeType { get; }

        /// <summary>
        /// String value of the change type
        /// </summary>
        public string ChangeTypeAsString => ChangeType.ToString();

        /// <summary>
        /// A value indicating whether this change is a role assignment or role definition change
        /// </summary>
        public bool IsRoleAssignmentOrDefinitionChange =>
            this.ChangeType == ChangeType.AssignmentAdd ||
            this.ChangeType == ChangeType.AssignmentDelete ||
            this.ChangeType == ChangeType.RoleAdd ||
            this.ChangeType == ChangeType.RoleDelete ||
            this.ChangeType == ChangeType.RoleUpdate;

        /// <summary>
        /// A value indicating whether this change is either a RoleAdd, RoleDelete or RoleUpdate change
        /// </summary>
        public bool IsRoleDefinitionChange =>
            this.ChangeType == ChangeType.RoleAdd ||
            this.ChangeType == ChangeType.RoleDelete ||
            this.ChangeType == ChangeType.RoleUpdate;

        protected Change(string changeToken, DateTime changeTime, Guid webId, ChangeType changeType)
        {
            ChangeToken = changeToken;
            Time = changeTime;
            WebId = webId;
            ChangeType = changeType;
        }

        /// <summary>
        /// Derived types are tested before their base types. Any other change type throws, so
        /// callers must filter the query or catch the exception.
        /// </summary>
        public static Change Convert(Microsoft.SharePoint.Client.Change change)
        {
            if (change is ChangeFile file)
            {
                return new FileChange(file.ChangeToken.StringValue, file.Time, file.WebId, file.UniqueId, file.ChangeType);
            }
            if (change is ChangeItem item)
            {
                return new ItemChange(item.ChangeToken.StringValue, item.Time, item.WebId, item.ListId, item.ItemId, item.ChangeType);
            }
            if (change is ChangeWeb web)
            {
                return new WebChange(web.ChangeToken.StringValue, web.Time, web.WebId, web.ChangeType);
            }
            if (change is ChangeList list)
            {
                return new ListChange(list.ChangeToken.StringValue, list.Time, list.WebId, list.ListId, list.ChangeType);
            }
            throw new ArgumentException($"Conversion of changes of type {change.GetType()} is not supported");
        }
    }
}

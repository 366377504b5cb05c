/*
 * Declares the change kinds used when collecting changes, and a read-only view of one logged
 * SharePoint change with its token, time and web.
 */
using System;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    public enum ChangeKind
    {
        Normal,
        RoleAssignmentOrDefinition,
        All
    }

    public interface IChange
    {
        string ChangeToken { get; }
        DateTime Time { get; }
        Guid WebId { get; }
        string ChangeTypeAsString { get; }
        bool IsRoleAssignmentOrDefinitionChange { get; }
    }
}

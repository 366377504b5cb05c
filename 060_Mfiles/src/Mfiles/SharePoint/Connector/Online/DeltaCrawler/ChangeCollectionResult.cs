/*
 * Holds one batch of converted SharePoint changes, with the token to resume from and a flag saying
 * whether more changes may follow. The filtered views split the batch by change type and object
 * kind (web, list, item or file) for separate handling. Each view is a lazy LINQ query over the
 * stored collection and is evaluated again on every enumeration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    public class ChangeCollectionResult : IReadOnlyCollection<Change>
    {
        private ICollection<Change> Changes { get; }

        /// <summary>
        /// Except returns a set difference under Change's default equality, so duplicate changes
        /// also appear only once here.
        /// </summary>
        public IEnumerable<Change> ChangesWithoutRoleChanges =>
            this.Changes.Except(this.RoleAssignmentOrDefinitionChanges);

        public IEnumerable<Change> RoleAssignmentOrDefinitionChanges =>
            this.Changes.Where(c => c.IsRoleAssignmentOrDefinitionChange);

        public IEnumerable<Change> RoleDefinitionChanges =>
            this.Changes.Where(c => c.IsRoleDefinitionChange);

        /// <summary>
        /// Unlike the list, item and file views, the web view also includes role add, delete and
        /// update changes, not only assignment changes.
        /// </summary>
        public IEnumerable<Change> WebRoleAssignmentOrDefinitionChanges =>
            this.Changes.Where(c => c is WebChange && c.IsRoleAssignmentOrDefinitionChange);

        public IEnumerable<Change> ListRoleAssignmentChanges =>
            this.Changes.Where(c => c is ListChange
                                    && (c.ChangeType == Microsoft.SharePoint.Client.ChangeType.AssignmentAdd
                                        || c.ChangeType == Microsoft.SharePoint.Client.ChangeType.AssignmentDelete)
            );

        public IEnumerable<Change> ItemRoleAssignmentChanges =>
            this.Changes.Where(c => c is ItemChange
                                    && (c.ChangeType == Microsoft.SharePoint.Client.ChangeType.AssignmentAdd
                                        || c.ChangeType == Microsoft.SharePoint.Client.ChangeType.AssignmentDelete)
            );

        public IEnumerable<Change> FileRoleAssignmentChanges =>
            this.Changes.Where(c => c is FileChange
                                    && (c.ChangeType == Microsoft.SharePoint.Client.ChangeType.AssignmentAdd
                                        || c.ChangeType == Microsoft.SharePoint.Client.ChangeType.AssignmentDelete)
            );
        public string LastChangeToken { get; }

        public bool CanHaveMoreChanges { get; }

        public int Count => this.Changes.Count;

        /// <summary>
        /// The collection itself is stored, not a copy, so later changes to it show up in Count,
        /// enumeration and every view.
        /// </summary>
        public ChangeCollectionResult(ICollection<Change> changes, string lastChangeToken, bool canHaveMoreChanges)
        {
            if (string.IsNullOrEmpty(lastChangeToken))
            {
                // Null and empty tokens are both rejected, so LastChangeToken is never empty.
                throw new ArgumentException(nameof(lastChangeToken));
            }

            Changes = changes ?? throw new ArgumentNullException(nameof(changes));
            this.LastChangeToken = lastChangeToken;
            this.CanHaveMoreChanges = canHaveMoreChanges;
        }

        public IEnumerator<Change> GetEnumerator()
        {
            return Changes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

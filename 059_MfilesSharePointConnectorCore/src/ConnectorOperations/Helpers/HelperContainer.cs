/*
 * Groups the helpers used by connector operations and passes the two SharePoint delegates on to
 * every registered helper. Assigning AccessCoordinator or ObjectDeleter also records the instance
 * in a set. SetFileCollectionMethod and SetQueryExecutionMethod reach only the helpers recorded at
 * the time of the call, so helpers must be assigned before the delegates are set. The static
 * blacklist check does not use this state and rejects objects whose name or parent folders are
 * blacklisted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.Factories;


namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers
{
    public class HelperContainer: IHelperClass
    {
		private IAccessCoordinator _accessCoordinator;
		private IObjectDeleter _objectDeleter;

		/// <summary>
		/// Every helper assigned through the properties ends up here, and this set is the target
		/// list when the delegates are handed out.
		/// </summary>
		private HashSet<IHelperClass> _helperClasses;

		public IAccessCoordinator AccessCoordinator
        {
            get => _accessCoordinator;
            set
            {
                _accessCoordinator = value;
                _helperClasses.Add(value);
			}
        }

        public IObjectDeleter ObjectDeleter
        {
            get => _objectDeleter;
            set
            {
                _objectDeleter = value;
                _helperClasses.Add(value);
            }
        }

		public HelperContainer()
        {
            _helperClasses = new HashSet<IHelperClass>();
        }

        public static HelperContainer CreateFunctioningHelperContainer()
        {
            // The object initializer runs after the constructor, so the set already exists when
            // the property setters add to it.
            var container =
                new HelperContainer
                {
                    AccessCoordinator = new AccessCoordinator(),
                    ObjectDeleter = new ObjectDeleter()
                };

            return container;
        }

        public override int GetHashCode()
        {
			return (nameof(HelperContainer) ?? "").GetHashCode();
        }

        public void SetFileCollectionMethod(Func<CyviRel.Extensibility.ExternalRepositories.ObjectVersionIdentity, CyviRel.Extensibility.ExternalRepositories.ObjectVersionDataRequest, IConnectorFile> fileCollectionMethod)
        {
            foreach (var helperClass in _helperClasses)
            {
                helperClass.SetFileCollectionMethod(fileCollectionMethod);
            }
        }

        public void SetQueryExecutionMethod(Action queryExecutionMethod)
        {
            foreach (var helperClass in _helperClasses)
            {
                helperClass.SetQueryExecutionMethod(queryExecutionMethod);
            }
        }

        public static void EnsureObjectIsNotBlacklisted(IObjectInfoCarrier infoCarrier, HashSet<string> blacklist)
        {
            // This check comes before the blacklist, so an object without a display name is
            // rejected even when no blacklist is given.
            if (string.IsNullOrEmpty(infoCarrier.DisplayName))
            {
                throw new ArgumentException(nameof(infoCarrier));
            }

            if (blacklist == null || blacklist.Count == 0)
            {
                return;
            }

            // Only a folder is matched by its own name; a file is matched only through its parent
            // path below. Matching uses the comparer the blacklist set was built with.
            if (infoCarrier.IsFolder && blacklist.Contains(infoCarrier.DisplayName))
            {
                // Reports a blacklisted object as not found.
                throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.NotFoundException();
            }

            if (!string.IsNullOrWhiteSpace(infoCarrier.ParentFolderDisplayNameAsPath))
            {
                // Example: the path "/Shared/Archive/" splits into "", "Shared", "Archive" and "".
                // The empty parts are skipped, and a blacklist containing "Archive" makes the
                // method throw.
                var folders = infoCarrier.ParentFolderDisplayNameAsPath.Split(new char[] { '/' });
                foreach (var folder in folders)
                {
                    if (!string.IsNullOrWhiteSpace(folder) && blacklist.Contains(folder))
                    {
                        throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.NotFoundException();
                    }
                }
            }
        }
    }
}

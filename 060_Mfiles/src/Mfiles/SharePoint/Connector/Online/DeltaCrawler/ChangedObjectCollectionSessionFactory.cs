/*
 * Creates a ChangedObjectCollectionSession for each client and passes along the Azure AD awareness
 * flag that was given to the factory's constructor.
 */
using Mfiles.SharePoint.Connector.Online.ConnectorOperations;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    public class ChangedObjectCollectionSessionFactory : IObjectCollectionSessionFactory
    {
        private readonly bool _hasAzureADAwareness;

        public ChangedObjectCollectionSessionFactory(bool hasAzureADAwareness)
        {
            this._hasAzureADAwareness = hasAzureADAwareness;
        }

        public IObjectCollectionSession CreateNewSession(ISharePointClientOnline client)
        {
            return new ChangedObjectCollectionSession(client, this._hasAzureADAwareness);
        }
    }
}

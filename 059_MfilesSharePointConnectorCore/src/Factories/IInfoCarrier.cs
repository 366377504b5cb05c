/*
 * Common fields for carriers: display name, creation and modification times, and whether the item
 * is null on the server.
 */
using System;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public interface IInfoCarrier
    {
        string DisplayName { get; }

        DateTime TimeCreated { get; }

        DateTime TimeLastModified { get; }

        bool IsNullOnServer { get; }
    }
}

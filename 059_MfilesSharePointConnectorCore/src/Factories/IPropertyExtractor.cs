/*
 * Converts a sequence of SharePoint field value adaptors into one PropertyValueCollection.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using CyviRel.Extensibility.ExternalRepositories;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public interface IPropertyExtractor
    {
        PropertyValueCollection ExtractProperties(IEnumerable<IFieldValueAdaptor> fieldValues);
    }
}

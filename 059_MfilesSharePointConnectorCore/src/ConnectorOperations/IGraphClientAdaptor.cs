namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations
{
    /// <summary>
    /// The directory (Graph) client a session hands to every operation context it creates; the online
    /// connector supplies it, the engine only passes it on.
    /// </summary>
    public interface IGraphClientAdaptor
    {
    }
}

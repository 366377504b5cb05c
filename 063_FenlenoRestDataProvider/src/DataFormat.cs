/*
 * Enumerates two data formats: JSON and XML.
 */
namespace Fenleno.RestDataProvider
{
    public enum DataFormat
    {
        Json, Xml
    }
}

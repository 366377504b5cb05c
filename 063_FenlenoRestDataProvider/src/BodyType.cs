/*
 * Enumerates five request body kinds, from none to raw content.
 */
namespace Fenleno.RestDataProvider
{
    public enum BodyType
    {
        None, FormUrlEncoded, Json, Xml, Raw
    }
}

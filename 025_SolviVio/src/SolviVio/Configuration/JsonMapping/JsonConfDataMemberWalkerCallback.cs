/*
 * Called with a visited data member and the WalkerControl for the walk.
 */
using Newtonsoft.Json.Linq;

namespace SolviVio.Configuration.JsonMapping
{
    public delegate void JsonConfDataMemberWalkerCallback(DataMemberInfo dataMember, WalkerControl walkerControl);
}

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SolviVio.Configuration.Domain.Client
{
    public enum ConfigurationDomainType
    {
		/// <summary>
		/// Undefined is first, so it is zero and the default value.
		/// </summary>
		Undefined,
		Provider,
		Connector,
		Other,
		// Other names callers use for the members above.
		None = Undefined
    }
}

using Newtonsoft.Json;

namespace SolviVio.Configuration.Domain
{
    public enum DomainStatus
    {
		/// <summary>
		/// Undefined is zero, which is the value of an unset status.
		/// </summary>
		Undefined,
		Disabled,
		Enabled,
		Error,
		Warning,
		/// <summary>
		/// Enabled and running.
		/// </summary>
		Running
    }
}

/*
 * How dashboard update content is placed relative to the existing content.
 */
using Newtonsoft.Json;

namespace SolviVio.Configuration.Domain.ClientDirective
{
	public enum DashboardUpdateMode
	{
		Outer,
        Inner,
        Append,
        Prepend
	}
}

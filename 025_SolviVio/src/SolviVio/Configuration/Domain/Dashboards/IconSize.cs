/*
 * Icon sizes for dashboards. Normal is the zero value and comes before Tiny.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SolviVio.Configuration.Domain.Dashboards
{
	public enum IconSize
	{
		Normal,
		Tiny,
		Small,
		Medium,
		Large,
		ExtraLarge
	}
}

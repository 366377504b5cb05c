/*
 * Declares an empty internal abstract class that AnalyticsEvent stores in a private property.
 */
using CyviRel.Extensibility.Common.Analytics;

namespace CyviRel.Extensibility.Applications
{
	internal abstract class AnalyticsRelay
	{
	}
}

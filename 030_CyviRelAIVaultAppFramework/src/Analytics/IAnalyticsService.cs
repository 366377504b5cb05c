/*
 * Defines the single sink that analytics events are handed to.
 */
namespace CyviRel.AIVaultAppFramework.Analytics
{

	public interface IAnalyticsService
	{
		void TrackEvent(AnalyticsEvent analyticsEvent);
	}
}

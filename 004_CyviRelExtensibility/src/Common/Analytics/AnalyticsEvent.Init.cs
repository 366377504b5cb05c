namespace CyviRel.Extensibility.Common.Analytics
{
	/// <summary>
	/// The common part of the constructors that take an application context.
	/// </summary>
	public partial class AnalyticsEvent
	{
		private void Init(string eventCategory, string eventName, CyviRel.Extensibility.Applications.IApplicationContext applicationContext)
		{
			this.EventCategory = eventCategory;
			this.EventName = eventName;
		}
	}
}

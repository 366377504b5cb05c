/*
 * Whether a dashboard command is shown as a link or a button. Link is the zero value.
 */
namespace SolviVio.Configuration.Domain.Dashboards
{
	public enum DashboardCommandStyle
	{
		Link,
		Button
	}
}

/*
 * Background options for a dashboard panel. None is the zero value.
 */
namespace SolviVio.Configuration.Domain.Dashboards
{
	public enum PanelBackground
	{
		None,
		Primary
	}
}

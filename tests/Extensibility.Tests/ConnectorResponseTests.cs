using CyviRel.Extensibility.ExternalRepositories;
using Xunit;

namespace Extensibility.Tests
{
	/// <summary>
	/// Responses a connector gives to the server's version checks.
	/// </summary>
	public class ConnectorResponseTests
	{
		[Fact]
		public void AnExactVersionCanBeReportedAsAMissingVersion()
		{
			var requested = new ObjectVersionIdentity( "file", "a.txt", "v1", 1 );

			var response = VersionVisibilityCheckResponse.CreateVisibleAsMissingVersion( requested );

			Assert.True( response.Visible );
			Assert.Equal( requested, response.LatestVisibleVersionIdentity );
		}
	}
}

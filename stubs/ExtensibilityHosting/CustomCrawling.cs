// Stands in for the server's custom-crawling contract (extensibility hosting library): a connection
// that implements it builds its own full and change crawlers, which the server then drives.
namespace CyviRel.Extensibility.ExternalRepositories
{
	public interface ICustomCrawling
	{
		bool IsCrawlingAllowed( string instanceName );

		IDeltaCrawler CreateDeltaCrawler( RepositorySessionInformation sessionInformation );

		IFullCrawler CreateFullCrawler( RepositorySessionInformation sessionInformation );
	}
}

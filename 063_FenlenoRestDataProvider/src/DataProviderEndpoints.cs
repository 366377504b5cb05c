/*
 * Describes a set of URL templates that share one method, body, query parameters, headers,
 * transformation and pagination settings. The templates hold @name placeholders. ResolvedUrls
 * expands every template against every set of variable values and maps each resulting URL to the
 * variables that produced it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Fenleno.RestDataProvider
{
	public class DataProviderEndpoints
	{
		public string HttpMethod { get; set; }
		public string Body { get; set; }
	  public IEnumerable<string> Urls { get; set; }
		private IEnumerable<Dictionary<string,string>> ResolvedUrlVariables { get; set; }
    public IEnumerable<KeyValuePair<string,string>> UrlQueryParameters { get; set; }
    /// <summary>
    /// Nullable, so null means no pagination query parameter was given.
    /// </summary>
    public KeyValuePair<string, string>? PaginationUrlQueryParameter { get; set; }
    public bool PaginationContinueOnError { get; set; }
	public int PaginationMaxValue { get; set; }
	public IEnumerable<KeyValuePair<string, string>> Headers { get; set; }
		public bool DataTransformation { get; }
		public string DataTransformationExpression { get; }

    /// <summary>
    /// Recomputed on every read, so a caller that iterates it more than once should keep the
    /// result.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> ResolvedUrls
    {
      get
      {
        var dict = new ConcurrentDictionary<string, Dictionary<string, string>>();
        // If there are no resolved Url Variables return a dictionary with all resolved URLs and no resolved variables
        // This will be used later when iterating resolved URLs
        if( !ResolvedUrlVariables.Any() )
        {
          foreach( var url in Urls )
            dict[url] = new Dictionary<string, string>();
          
          return dict.ToDictionary(entry => entry.Key, entry => entry.Value);
        }
        
        // Add resolved Urls with the resolved variables
        Parallel.ForEach( Urls, url =>
        {
          Parallel.ForEach( ResolvedUrlVariables, resolvedVariables =>
          {
            var resolvedUrl = url.Clone() as string;
            // Each key replaces the text @key. For example, "/items/@id" with {id: "7"} becomes
            // "/items/7". Placeholders with no matching key are left as they are.
            foreach( var variable in resolvedVariables )
              resolvedUrl = resolvedUrl?.Replace($"@{variable.Key}", variable.Value);

            // URLs that come out empty are dropped.
            if( !string.IsNullOrEmpty(resolvedUrl) )
              dict.TryAdd(resolvedUrl, resolvedVariables);
          });
        });

        return dict.ToDictionary(entry => entry.Key, entry => entry.Value);
      }
    }

    /// <summary>
    /// paginationMaxValue defaults to 500 and paginationContinueOnError to false; a null urls
    /// argument throws.
    /// </summary>
    public DataProviderEndpoints( string httpMethod, string body, IEnumerable<string> urls, IEnumerable<Dictionary<string,string>> resolvedUrlVariables, IEnumerable<KeyValuePair<string, string>> urlQueryParameters, KeyValuePair<string, string>? paginationUrlQueryParameter, IEnumerable<KeyValuePair<string, string>> headers, bool transformation = false, string transformationExpression = null, bool paginationContinueOnError = false, int paginationMaxValue = 500)
    {
      HttpMethod = httpMethod ?? throw new ArgumentNullException(nameof(httpMethod));
      Body = body;
      Urls = urls ?? throw new ArgumentNullException(nameof(urls));
			ResolvedUrlVariables = resolvedUrlVariables;
      UrlQueryParameters = urlQueryParameters;
      PaginationUrlQueryParameter = paginationUrlQueryParameter;
      Headers = headers;
      DataTransformation = transformation;
      DataTransformationExpression = transformationExpression;
      PaginationContinueOnError = paginationContinueOnError;
	  PaginationMaxValue = paginationMaxValue;
    }
	}
}

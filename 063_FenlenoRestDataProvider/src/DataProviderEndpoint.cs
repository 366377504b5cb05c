/*
 * Describes one HTTP call: method, URL, optional body, query parameters, headers, and whether and
 * how the response is transformed. Method and URL are required; the rest may be null.
 */
using System;
using System.Collections.Generic;

namespace Fenleno.RestDataProvider
{
	public class DataProviderEndpoint
	{
		public string HttpMethod { get; set; }
		public string Body { get; set; }
		public string Url { get; set; }
		public IEnumerable<KeyValuePair<string,string>> UrlQueryParameters { get; }
		public IEnumerable<KeyValuePair<string, string>> Headers { get; }
		/// <summary>
		/// GetDataTransformation ignores the expression when its transform argument is false, so
		/// the expression only matters when this flag is set.
		/// </summary>
		public bool DataTransformation { get; }
		public string DataTransformationExpression { get; }
		
		public DataProviderEndpoint(string httpMethod, string body, string url, IEnumerable<KeyValuePair<string,string>> urlQueryParameters, IEnumerable<KeyValuePair<string,string>> headers, bool transformation = false, string transformationExpression = null)
		{
			// A null method or URL fails at construction; a null body, query list or header list
			// is kept as null.
			HttpMethod = httpMethod ?? throw new ArgumentNullException(nameof(httpMethod));
			Body = body;
			Url = url ?? throw new ArgumentNullException(nameof(url));
			UrlQueryParameters = urlQueryParameters;
			Headers = headers;
			DataTransformation = transformation;
			DataTransformationExpression = transformationExpression;
			
		}
	}
}

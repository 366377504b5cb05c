/*
 * Pairs a JSON object body with a dictionary of URL variables; both can be changed after
 * construction.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Fenleno.RestDataProvider
{
  public class ResponseData
  {
    public JObject Body { get; set; }
    public Dictionary<string, string> UrlVariables { get; set; }

    public ResponseData(JObject body, Dictionary<string, string> urlVariables)
    {
      Body = body;
      UrlVariables = urlVariables;
    }
  }
}

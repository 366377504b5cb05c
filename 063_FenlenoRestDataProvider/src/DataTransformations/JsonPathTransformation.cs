/*
 * Parses a JSON response as an object and returns the string form of every token the JSONPath
 * expression matches.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Serilog;

namespace Fenleno.RestDataProvider.DataTransformations
{
  public class JsonPathTransformation : IDataTransformation
  {
    public string JsonPathExpression { get; set; }

    public JsonPathTransformation( string jsonPath )
    {
      JsonPathExpression = jsonPath;
    }

    public IEnumerable<string> Transform( string response )
    {
      using(var sr = new StringReader(response))
      using (var jsonReader = new JsonTextReader(sr))
      {
        // Turning off date parsing keeps date-like strings exactly as sent instead of turning them
        // into DateTime values.
        jsonReader.DateParseHandling = DateParseHandling.None;
        // The Select runs lazily over the already loaded JObject.
        var res = JObject.Load(jsonReader)?.SelectTokens(JsonPathExpression).Select(t => t?.ToString());

        return res ?? new string[] { };
      }
    }

  }
}

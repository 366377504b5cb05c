/*
 * Extension methods on DataFormat that choose how a response is transformed, how a JObject body is
 * serialized, and which body type an HTTP method carries. Json and Xml each get their own
 * handling; any other format falls back to pass-through, a null body string or no body.
 */
using Serilog;
using Fenleno.RestDataProvider.DataTransformations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Xml;

namespace Fenleno.RestDataProvider
{
	public static class DataFormatFactory
  {
    public static IDataTransformation GetDataTransformation(this DataFormat dataFormat, bool transform, string expression )
    {
      // With transformation off, the expression is ignored and the response passes through
      // unchanged, whatever the format.
      if( !transform )
      {
        return new PassThroughTransformation();
      }

      switch( dataFormat )
      {
        case DataFormat.Json:
          return new JsonPathTransformation(expression);
        case DataFormat.Xml:
          return new XPathTransformation( expression );
        default:
          return new PassThroughTransformation();
      }
    }

    public static string GetBodyString( this DataFormat dataFormat, JObject body, string rootNodeName )
    {
      switch( dataFormat )
      {
        case DataFormat.Json:
          return JsonConvert.SerializeObject(body, Newtonsoft.Json.Formatting.Indented);
        case DataFormat.Xml:
          // The JObject is wrapped under rootNodeName, with an empty string as the third argument.
          return DataTransformations.XmlHelpers.SerializeObject(body, rootNodeName, "").ToString();
        default:
          return null;
      }
    }

    public static BodyType GetBodyType(this DataFormat dataFormat, string httpMethod)
    {
      // Upper-casing makes the match case-insensitive, so "post" acts like "POST"; a null method
      // becomes empty and gets no body.
      httpMethod = httpMethod?.ToUpper() ?? string.Empty;

      switch(httpMethod)
      {
        case "POST":
        case "PUT":
          return GetBodyTypeFormat(dataFormat);
        // GET, DELETE and any unrecognised method all carry no body.
        case "GET":
        case "DELETE":
          return BodyType.None;
        default:
          return BodyType.None;
      }
    }

    private static BodyType GetBodyTypeFormat( DataFormat dataFormat )
    {
      switch( dataFormat )
      {
        case DataFormat.Json:
          return BodyType.Json;
        case DataFormat.Xml:
          return BodyType.Xml;
        default:
          return BodyType.None;
      }
    }
  }
}

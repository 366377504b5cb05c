using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SolviVio.Common
{
	/// <summary>
	/// Extension methods for JSON JToken class.
	/// 
	/// Source: http://stackoverflow.com/questions/11175370/is-there-a-property-in-newtonsoft-json-that-cleans-all-empty-properties
	/// </summary>
	public static class JTokenExtensionMethods
	{
		/// <summary>
		/// Method for removing the null parameters from the JSON-file.
		/// </summary>
		/// <param name="token">JToken presentation of JSON.</param>
		/// <returns>Modified JToken.</returns>
		public static JToken RemoveNulls( this JToken token )
		{
			// Builds new containers, so the input token is not changed.
			if ( token.Type == JTokenType.Object )
			{
				var copy = new JObject();
				foreach ( JProperty prop in token.Children<JProperty>() )
				{
					JToken child = prop.Value;
					// Only containers with children are walked, so empty objects and arrays are
					// kept as they are.
					if ( child.HasValues == true )
					{
						child = RemoveNulls( child );
					}

					// Only JSON null is dropped; empty strings and empty containers remain.
					if ( !IsEmpty( child ) == true )
					{
						copy.Add( prop.Name, child );
					}
				}
				return copy;
			}
			else if ( token.Type == JTokenType.Array )
			{
				var copy = new JArray();
				foreach ( JToken item in token.Children() )
				{
					JToken child = item;
					if ( child.HasValues == true )
					{
						child = RemoveNulls( child );
					}

					if ( !IsEmpty( child ) == true )
					{
						copy.Add( child );
					}
				}
				return copy;
			}

			// Values that are not containers are returned as they are, including a null root.
			return token;
		}

		/// <summary>
		/// Checks whether the token is a JSON null.
		/// </summary>
		/// <param name="token">JToken presentation of JSON.</param>
		public static bool IsEmpty( this JToken token )
		{
			return token.Type == JTokenType.Null;
		}
	}
}

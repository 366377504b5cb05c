/*
 * Carries admin comments across a mapping. Non-blank strings under properties whose names end in
 * "-Comment" are collected with their paths and stored as an array at a given path in another
 * document. Later they are read back from there and written to their recorded paths in a target.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SolviVio.Configuration.JsonMapping
{
	public class JsonAdminCommentPreserver
	{
		public IEnumerable<JsonAdminComment> GetAdminComments(JObject source)
		{
			foreach (var value in source.SelectTokens("..*"))
			{
				if (value.Type != JTokenType.String || string.IsNullOrWhiteSpace(value.Value<string>()))
					continue;

				if (!(value.Parent is JProperty prop) || !prop.Name.EndsWith("-Comment"))
					continue;

				yield return new JsonAdminComment
				{
					Path = value.Path,
					Comment = value.Value<string>()
				};
			}
		}

		public IEnumerable<JsonAdminComment> GetPreservedComments(JObject source, string commentsPath)
		{
			var commentsToken = source.SelectToken(commentsPath);
			// A missing token, a token that is not an array, or an array that fails to deserialize
			// all give an empty result rather than an error.
			if (commentsToken != null && commentsToken.Type == JTokenType.Array)
			{
				try
				{
					return commentsToken.ToObject<JsonAdminComment[]>();
				}
				catch (Exception)
				{
				}
			}
			return new JsonAdminComment[] { };
		}

		public void PreserveComments(JObject source, JObject target, string commentsPath)
		{
			var comments = GetAdminComments(source);
			PreserveComments(comments, target, commentsPath);
		}

		public void PreserveComments(IEnumerable<JsonAdminComment> comments, JObject target, string commentsPath)
		{
			var helper = new JObjectHelper();

            var commentsArr = JArray.FromObject(comments);
            helper.SetValue(target, commentsPath, commentsArr); 
		}


		public void RestoreComments(JObject source, JObject target, string commentPath)
		{
			var comments = GetPreservedComments(source, commentPath);
			RestoreComments(comments, target);
		}

		public void RestoreComments(IEnumerable<JsonAdminComment> comments, JObject target)
		{
			var helper = new JObjectHelper();
			foreach (var comm in comments)
			{
				// Each comment goes back to its recorded path, creating any missing objects on the
				// way; SetValue accepts paths with or without a leading "$".
				helper.SetValue(target, comm.Path, new JValue(comm.Comment));
			}
		}

	}
}

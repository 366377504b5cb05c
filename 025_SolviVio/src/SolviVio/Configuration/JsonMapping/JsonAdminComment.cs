/*
 * Serializable record of one admin comment: its JSON path and its text.
 */
using System.Runtime.Serialization;

namespace SolviVio.Configuration.JsonMapping
{
	[DataContract]
	public class JsonAdminComment
	{
		[DataMember(Name = "path")]
		public string Path { get; set; }

		[DataMember(Name = "comment")]
		public string Comment { get; set; }
	}
}

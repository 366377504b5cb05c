/*
 * Holds two root node name strings, one for inserts and one for updates, set together by the
 * constructor.
 */
using System.Xml.Serialization;


namespace Fenleno.RestDataProvider
{
	public class DatProviderXmlFormatSettings
	{
		public string InsertRootNode { get; set; }
		public string UpdateRootNode { get; set; }

		public DatProviderXmlFormatSettings( string insertRootNode, string updateRootNode )
		{
			InsertRootNode = insertRootNode;
			UpdateRootNode = updateRootNode;
		}
	}
}

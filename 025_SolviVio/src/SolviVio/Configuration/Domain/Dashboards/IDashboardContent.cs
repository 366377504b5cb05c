/*
 * Dashboard content is built as XML fragments for the XmlDocument passed in, either by a delegate
 * or by an implementing type.
 */
using System.Xml;
using Serialization = System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.Dashboards
{
	public delegate XmlDocumentFragment XmlContentGenerator(XmlDocument xml);

	public interface IDashboardContent
	{		
		XmlDocumentFragment Generate(XmlDocument xml);
	}
}

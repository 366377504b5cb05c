/*
 * Lets an attribute decide, per member and optionally with the request context, whether schema
 * generation includes that member.
 */
using System.Reflection;
using SolviVio.Configuration.AdminConfigurations;

namespace SolviVio.Configuration
{
	public interface ISchemaMemberControlAttribute
	{
		bool CanGenerateMember(MemberInfo member, IConfigurationRequestContext configurationRequestContext = null);
	}
}

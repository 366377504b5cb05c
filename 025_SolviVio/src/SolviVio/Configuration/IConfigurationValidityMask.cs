/*
 * Records which members of an object were given a value, keyed by container object and member.
 */
using System.Reflection;

namespace SolviVio.Configuration
{
	public interface IConfigurationValidityMask
	{
		void MarkMemberDefined(object containerObject, MemberInfo member);

		bool IsMemberDefined(object containerObject, MemberInfo member);
	}
}

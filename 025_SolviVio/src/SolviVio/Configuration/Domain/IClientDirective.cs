/*
 * Common contract for client directives, which reports the ClientDirectiveType of each one.
 */
using System;

namespace SolviVio.Configuration.Domain
{
	public interface IClientDirective
	{
		ClientDirectiveType Type { get; }
	}
}

/*
 * Resolves an MFIdentifier to an integer ID for the given structure type.
 */
using System;
namespace SolviVio.Configuration.JsonMapping
{
	public interface IMFIdentiferResolver
	{
		Int32 Resolve(Type structureType, MFIdentifier identifer);
	}
}

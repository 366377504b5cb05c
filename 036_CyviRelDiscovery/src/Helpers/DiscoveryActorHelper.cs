using CyviRel.Discovery.BatchProcessor.Components;
using MFilesAPI;
using SolviVio.Configuration.Logging;
using System.Collections.Generic;

namespace CyviRel.Discovery.Helpers
{
	public static class DiscoveryActorHelper
	{
		/// <summary>
		/// Sets metadata or promotes the document
		/// </summary>
		/// <param name="vault">Vault instance</param>
		/// <param name="instanceModel">Instance model</param>
		/// <param name="parentLoggingContext">parent logging context. Must not be null</param>
		/// <param name="isPromotion">Whether the document must be promoted</param>
		/// <param name="objVer">ObjVer to be modified</param>
		/// <param name="changedPropertyValues">Property values to assign or null to do promotion only</param>
		/// <returns></returns>
		/// <remarks>This method is an internal API until it is declared stable</remarks>
		internal static ObjectVersionAndProperties SetMetadata( Vault vault,
			DiscoveryInstanceModel instanceModel,
			ILoggingContext parentLoggingContext,
			bool isPromotion,
			ObjVer objVer,
			List<PropertyValue> changedPropertyValues,
			DiscoveryActor actor,
			bool ovewriteExistingValues )
		{
			var success = false;
			ObjectVersionAndProperties output = null;

			// The promotion path calls actor without a null check, so a null actor throws here;
			// only the metadata path checks for it.
			if( isPromotion )
			{
				parentLoggingContext?.Debug($"Promoting object.");
				success = actor.PromoteWithMetadata( vault, instanceModel, objVer, changedPropertyValues, out output );
			}
			else
			{
				parentLoggingContext?.Debug($"Setting metadata.");
				if( actor != null )
				{
					success = actor.SetMetadata( vault, instanceModel, objVer, changedPropertyValues, ovewriteExistingValues, parentLoggingContext, out output );
				}
				else parentLoggingContext?.Trace($"Actor is not set up.");
			}

			// A null return covers both a failed call and a success that produced no output;
			// callers cannot tell the two apart.
			if( !success )
			{
				parentLoggingContext?.Error($"Failed to set metadata.");
				return null;
			}

			if( output != null )
			{
				parentLoggingContext?.Debug($"Metadata updated successfully.");
				return output;
			}
			else
			{
				return null;
			}
		}
	}
}

using System;
using System.Collections.Generic;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.Framework.IntelligenceServices.Conditions.Objects;
using MF_VAF_Framework_1.Framework.Basics.CbnActionsDependentOnInnerCbns2;
using CyviRel.Discovery.ObjectAnalyzer;
using CyviRel.Extensibility.Framework.IntelligenceServices.Actors;
using CyviRel.Extensibility;
using MFilesAPI;
using CyviRel.Discovery.BatchProcessor;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Normalization;
using CyviRel.BatchProcessor.ObjectAnalyzer;
using CyviRel.BatchProcessor.Helpers;
using MfOaBoolExpAST.Test_MFiles_AST_framework;
using CyviRel.BatchProcessor.ObjectAnalyzer.SentiHelpers;

namespace CyviRel.Discovery.Helpers
{
	public static class ActorHelper
	{
		#region VAF Batch Class ActorHelper methods

		/// <summary>
		/// Return value is either the current object version and properties, if the operation failed, or null if 
		/// the operation succeeded.
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="objVer"></param>
		/// <param name="changedPropertyValues"></param>
		/// <param name="currentPropertyValues"></param>
		/// <param name="actor"></param>
		/// <param name="reportMessageAction"></param>
		/// <returns></returns>
		internal static ObjectVersionAndProperties SetMetadata(Vault vault, bool isPromotion, ObjVer objVer, List<PropertyValue> changedPropertyValues, PropertyValues currentPropertyValues, BatchProcessor.Components.Actor actor, Action<string, ObjID> reportMessageAction, bool ovewriteExistingValues)
		{

			// The message is reported before the attempt, so it appears even when the operation
			// fails.
			reportMessageAction("Setting metadata", objVer.ObjID);

			bool success;
			// Promotion and plain setting are separate paths. The overwrite flag only reaches the
			// non-promotion path.
			if (isPromotion)
			{
				success = actor.PromoteWithMetadata(vault, objVer, changedPropertyValues, currentPropertyValues);
			}
			else
			{
				success = actor.SetMetadata(vault, objVer, changedPropertyValues, currentPropertyValues, ovewriteExistingValues);
			}

			//If the operation failed then return the current state of the object.
			if (!success)
			{
				// On failure, the latest version is read back so the caller can retry against the
				// current state. A null return means success.
				return vault.ObjectOperations.GetLatestObjectVersionAndProperties(objVer.ObjID, true, true);
			}

			return null;
		}
		#endregion
	}
}

using System;
using System.Collections.Generic;
using CyviRel.BatchProcessor.Components.State;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.Models;
using MFilesAPI;

namespace CyviRel.BatchProcessor.Components.Interfaces
{
	/// <summary>
	/// Counters, object lists, errors and timestamps for one scenario run; ScenarioState adds
	/// per-batch analysis tracking on top of this.
	/// </summary>
	public interface IScenarioState
	{
		/// <summary>
		/// All objects queued for the scenario.
		/// </summary>
		ObjectReferenceCollection ObjectReferenceCollection { get; }
		/// <summary>
		/// Objects that were kept out of processing; FilteredObjectCount counts them.
		/// </summary>
		ObjectReferenceCollection FilteredCollection { get; }
		ErrorsState Errors { get; }
		void PopulateTargetStates(List<string> stateNames);
		TargetStateCollection TargetStates { get; }

		/// <summary>
		/// Time that all unmanaged objects were retrieved from M-Files
		/// </summary>
		DateTime UnmanagedRetrievalCompletionTime { get; }

		/// <summary>
		/// Time that all managed objects were retrieved from M-Files
		/// </summary>
		DateTime ManagedRetrievalCompletionTime { get; }

		/// <summary>
		/// Time that the last batch of objects was successfully saved back to M-Files
		/// </summary>
		DateTime UnmanagedCompletionTime { get; set; }

		/// <summary>
		/// Time that the last batch of objects was successfully saved back to M-Files
		/// </summary>
		DateTime CompletionTime { get; set; }

		/// <summary>
		/// Time that the last batch of objects was successfully saved back to M-Files
		/// </summary>
		DateTime ManagedCompletionTime { get; set; }

		/// <summary>
		/// Time to indicate when retrieval of the last modified managed object list was completed
		/// </summary>
		DateTime LastModifiedRetrievalCompletionTime { get; }

		/// <summary>
		/// Time to indicate when retrieval of the last modified managed object list was requested
		/// </summary>
		DateTime LastModifiedRetrievalStartTime { get; }

		/// <summary>
		/// Last time that any JobCompletion was started. Time at which the objects to be analyzed were requested from the vault.
		/// </summary>
		DateTime StartTime { get; set; }
		/// <summary>
		/// Count is the total, and ManagedCount and UnmanagedCount split it by object kind.
		/// </summary>
		long FilteredObjectCount { get; }
		long Count { get; }
		long ManagedCount { get; }
		long UnmanagedCount { get; }
		/// <summary>
		/// Number of retries made for the current run.
		/// </summary>
		int RetryCount { get; set; }
		/// <summary>
		/// Total bytes of the files processed in this scenario.
		/// </summary>
		long BytesOfFilesProcessed { get; set; }
		void AddError(ObjID key, Exception exception);
		/// <summary>
		/// There are two overloads, one taking an ObjectReference and one taking an ObjID, for
		/// callers that hold either form.
		/// </summary>
		void AddScenarioObject(ObjectReference objId);
		void AddScenarioObject(ObjID objId);
		void AddMultipleObjects(List<ObjectReference> objects);
		/// <summary>
		/// Filtered objects are passed as bare ObjIDs.
		/// </summary>
		void AddMultipleFilteredObjects(List<ObjID> objects);

		/// <summary>
		/// Resets state similar to ClearScenario but does not affect the run state (pause, running, etc.)
		/// </summary>
		void Reset();
		/// <summary>
		/// Unlike Reset, this also clears the run state.
		/// </summary>
		void ClearScenario();
	}
}

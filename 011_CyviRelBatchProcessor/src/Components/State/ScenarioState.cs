using System;
using SolviVio.AppTasks;
using MFilesAPI;

namespace CyviRel.BatchProcessor.Components.State
{
	/// <summary>
	/// ScenarioState keeps track of a given scenario. Note that this is not a model but closer to a DTO.
	/// </summary>
	public class ScenarioState : CommonScenarioState
	{
		/// <summary>
		/// Current batch analyzed object list
		/// </summary>
		public ObjectReferenceCollection ObjectsAnalyzedCollection { get; }
		/// <summary>
		/// Current batch changed object list
		/// </summary>
		public ObjectReferenceCollection ObjectsChangedCollection { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="ScenarioState"/> class.
		/// </summary>
		/// <param name="vault"> Vault reference</param>
		/// <param name="instanceId">the instance id of the instance</param>
		public ScenarioState(Vault vault, string instanceId) : base(vault,$"{instanceId}.Scenario")
		{
			// Both collections are stored under this state's namespace, which the base builds from
			// the instance id plus ".Scenario", so two instances never share the saved object
			// lists.
			ObjectsChangedCollection= new ObjectReferenceCollection("ModifiedObjects", vault, Namespace);
			ObjectsAnalyzedCollection = new ObjectReferenceCollection("AnalyzedObjects", vault, Namespace);
		}
		/// <summary>
		/// Gets the number of objects analyzed in the current batch
		/// </summary>
		public long ObjectsAnalyzedInCurrentBatch => ObjectsAnalyzedCollection.Count;
		/// <summary>
		/// Gets the number of objects metadata changed in the current batch
		/// </summary>
		public long ObjectsMetadataChangedInCurrentBatch => ObjectsChangedCollection.Count;

		/// <summary>
		/// Add modified object In saved state
		/// </summary>
		/// <param name="objId">The obj identifier.</param>
		public void AddModifiedObject(ObjID objId)
		{
			// Each call records the object in the saved state, so
			// ObjectsMetadataChangedInCurrentBatch reads back the size of this collection.
			ObjectsChangedCollection.AddObject(objId);
		}
		/// <summary>
		/// Add analyzed object In saved state
		/// </summary>
		/// <param name="objId">The obj identifier.</param>
		public void AddAnalyzedObject(ObjID objId)
		{
			// ObjectsAnalyzedInCurrentBatch is the count of this collection, so every call here is
			// what moves that counter.
			ObjectsAnalyzedCollection.AddObject(objId);
		}

		/// <summary>
		/// Gets or sets the intelligence services properties added.
		/// </summary>
		/// <value>
		/// The intelligence services properties added.
		/// </value>
		public long IntelligenceServicesPropertiesAdded { get; set; }
		/// <summary>
		/// last time we analyzed a file
		/// </summary>
		/// <value>
		/// The current time.
		/// </value>
		public DateTime ObjectAnalyzedLastTime { get; set; }


		/// <summary>
		///  Clears the evaluation state of run
		/// </summary>
		public override void ClearScenario()
		{
			// The local counters and both collections are reset under the shared lock so a reader
			// never sees a half-cleared batch; the base clear runs after the lock is released.
			lock (lockObject)
			{
				ObjectAnalyzedLastTime = DateTime.MinValue;
				IntelligenceServicesPropertiesAdded = 0;
				ObjectsChangedCollection.Clear();
				ObjectsAnalyzedCollection.Clear();
			}
			base.ClearScenario();
		}
	}
}

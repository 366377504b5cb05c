/*
 * Per-instance run state and counters, stored in the vault's shared settings rather than in
 * fields. No property holds a value in memory: every get calls SharedSettingsHelper.Get with the
 * vault, the instance id, the property name as the key and a fallback value, and every set calls
 * Set. Reads therefore reflect whatever any holder of the same vault and instance id last wrote.
 * An update such as ObjectsIndexedSinceRestart++ is two separate calls, one Get and then one Set.
 * The setting keys come from nameof, so renaming a property moves its value to a new key, and any
 * value stored under the old name is no longer read.
 */
using CyviRel.Extensibility.Applications;
using MFilesAPI;
using SolviVio.MultiserverMode;
using System;

namespace CyviRel.KnowledgeGraph.Model
{
	public class KnowledgeGraphSharedState
	{
		private Vault Vault { get; }
		public string InstanceId { get; }

		public KnowledgeGraphSharedState(Vault vault, string instanceId)
		{
			//Shared settings must be unique per application instance, because multiple drivers can be registered for one vault, and those use the same vault application folder.
			this.Vault = vault;
			this.InstanceId = instanceId;
		}

		public RunState RunState
		{
			// Falls back to NotSet, the same starting value that KnowledgeGraphState uses.
			get => SharedSettingsHelper.Get(this.Vault, this.InstanceId, nameof(this.RunState), RunState.NotSet);
			set => SharedSettingsHelper.Set(this.Vault, this.InstanceId, nameof(this.RunState), value);
		}

		public DateTime LastAnalysisRestartTime
		{
			// The DateTime.MaxValue fallback keeps an unset restart time apart from any real one.
			get => SharedSettingsHelper.Get(this.Vault, this.InstanceId, nameof(this.LastAnalysisRestartTime), DateTime.MaxValue);
			set => SharedSettingsHelper.Set(this.Vault, this.InstanceId, nameof(this.LastAnalysisRestartTime), value);
		}

		public long ObjectsAnalyzedSinceRestart
		{
			// The four counters each fall back to 0L; the long literal ensures Get is called with
			// type long rather than int.
			get => SharedSettingsHelper.Get(this.Vault, this.InstanceId, nameof(this.ObjectsAnalyzedSinceRestart), 0L);
			set => SharedSettingsHelper.Set(this.Vault, this.InstanceId, nameof(this.ObjectsAnalyzedSinceRestart), value);
		}

		public long ObjectsIndexedSinceRestart
		{
			get => SharedSettingsHelper.Get(this.Vault, this.InstanceId, nameof(this.ObjectsIndexedSinceRestart), 0L);
			set => SharedSettingsHelper.Set(this.Vault, this.InstanceId, nameof(this.ObjectsIndexedSinceRestart), value);
		}

		public long ObjectsIndexedFailedSinceRestart
		{
			get => SharedSettingsHelper.Get(this.Vault, this.InstanceId, nameof(this.ObjectsIndexedFailedSinceRestart), 0L);
			set => SharedSettingsHelper.Set(this.Vault, this.InstanceId, nameof(this.ObjectsIndexedFailedSinceRestart), value);
		}
		public long ObjectsDeletedSinceRestart
		{
			get => SharedSettingsHelper.Get(this.Vault, this.InstanceId, nameof(this.ObjectsDeletedSinceRestart), 0L);
			set => SharedSettingsHelper.Set(this.Vault, this.InstanceId, nameof(this.ObjectsDeletedSinceRestart), value);
		}

		public long ObjectsDeletedFailedSinceRestart
		{
			get => SharedSettingsHelper.Get(this.Vault, this.InstanceId, nameof(this.ObjectsDeletedFailedSinceRestart), 0L);
			set => SharedSettingsHelper.Set(this.Vault, this.InstanceId, nameof(this.ObjectsDeletedFailedSinceRestart), value);
		}

		public DateTime ObjectAnalyzedLastTime
		{
			// DateTime.Now is evaluated on every read, so two reads of an unset value return
			// different times.
			get => SharedSettingsHelper.Get(this.Vault, this.InstanceId, nameof(this.ObjectAnalyzedLastTime), DateTime.Now);
			set => SharedSettingsHelper.Set(this.Vault, this.InstanceId, nameof(this.ObjectAnalyzedLastTime), value);
		}

		public ServerConnectionStatus ServerStatus
		{
			get => SharedSettingsHelper.Get(this.Vault, this.InstanceId, nameof(this.ServerStatus), ServerConnectionStatus.Unknown);
			set => SharedSettingsHelper.Set(this.Vault, this.InstanceId, nameof(this.ServerStatus), value);
		}

		public KeyVaultStatus KeyVaultStatus
		{
			// The fallback is Disabled, not NotConfigured, which the enum also offers.
			get => SharedSettingsHelper.Get(this.Vault, this.InstanceId, nameof(this.KeyVaultStatus), KeyVaultStatus.Disabled);
			set => SharedSettingsHelper.Set(this.Vault, this.InstanceId, nameof(this.KeyVaultStatus), value);
		}

		public bool MigrationCompleted
		{
			// Falls back to false.
			get => SharedSettingsHelper.Get(this.Vault, this.InstanceId, nameof(this.MigrationCompleted), false);
			set => SharedSettingsHelper.Set(this.Vault, this.InstanceId, nameof(this.MigrationCompleted), value);
		}
	}
}

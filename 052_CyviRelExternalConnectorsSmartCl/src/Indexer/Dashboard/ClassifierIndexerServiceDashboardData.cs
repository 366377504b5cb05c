/*
 * Exposes a classifier instance's dashboard state as properties that read and write settings
 * through NvsSettingsHelper, keyed by the vault, the instance id and the property name from
 * nameof. Each get and set goes to that storage, so two objects built with the same vault and
 * instance id see the same values. Nullable dates and durations are stored as plain values with a
 * MinValue sentinel meaning null. TrainingInProgress is the one property kept only in memory.
 * Renaming a stored property changes its key, so values saved under the old name would no longer
 * be read.
 */
using CyviRel.AIVaultAppFramework;
using CyviRel.ServerBackends.ClassifierClient;
using SolviVio.Configuration.Domain;
using NLog;
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard
{
	/// <summary>
	/// Data object for the dashboard
	/// </summary>
	[Serializable]
	public class ClassifierIndexerServiceDashboardData
	{
		/// <summary>
		/// The vault used in the dashboard
		/// </summary>
		[XmlIgnore]
		public MFilesAPI.Vault Vault { get; }

		/// <summary>
		/// The instance id of the dashboard
		/// </summary>
		[XmlIgnore]
		public string InstanceId { get; }

		public ClassifierIndexerServiceDashboardData(MFilesAPI.Vault vault, string instanceId)
		{
			Vault = vault;
			InstanceId = instanceId;
		}

		internal string WarningMessage
		{
			get => NvsSettingsHelper.Get<string>(Vault, InstanceId, nameof(WarningMessage));
			set => NvsSettingsHelper.Set<string>(Vault, InstanceId, nameof(WarningMessage), value);
		}

		internal string ErrorMessage
		{
			get => NvsSettingsHelper.Get<string>(Vault, InstanceId, nameof(ErrorMessage));
			set => NvsSettingsHelper.Set<string>(Vault, InstanceId, nameof(ErrorMessage), value);
		}

		/// <summary>
		/// A missing StatusCode reads as Enabled, because that default is passed to Get explicitly.
		/// </summary>
		[DefaultValue(DomainStatus.Enabled)]
		internal DomainStatus StatusCode
		{
			get => NvsSettingsHelper.Get<DomainStatus>(Vault, InstanceId, nameof(StatusCode), DomainStatus.Enabled);
			set => NvsSettingsHelper.Set<DomainStatus>(Vault, InstanceId, nameof(StatusCode), value);
		}

		internal DateTime? LastTrained
		{
			get 
			{
				// A stored DateTime.MinValue reads back as null, so a real value of
				// DateTime.MinValue cannot be told apart from "never trained".
				var time = NvsSettingsHelper.Get<DateTime>(Vault, InstanceId, nameof(LastTrained), DateTime.MinValue);
				return time == DateTime.MinValue ? null : new DateTime?(time); 
			}
			set 
			{
				// Null is written as DateTime.MinValue; for example, setting null stores MinValue
				// and the getter then returns null.
				NvsSettingsHelper.Set<DateTime?>(Vault, InstanceId, nameof(LastTrained), value ?? DateTime.MinValue); 
			}
		}

		internal DateTime? CurrentTrainStart
		{
			get
			{
				var time = NvsSettingsHelper.Get<DateTime>(Vault, InstanceId, nameof(CurrentTrainStart), DateTime.MinValue);
				return time == DateTime.MinValue ? null : new DateTime?(time);
			}
			set
			{
				NvsSettingsHelper.Set<DateTime?>(Vault, InstanceId, nameof(CurrentTrainStart), value ?? DateTime.MinValue);
			}
		}

		internal uint RetrainIntervalInDays
		{
			// A missing interval reads as 0.
			get => NvsSettingsHelper.Get<uint>(Vault, InstanceId, nameof(RetrainIntervalInDays), 0);
			set => NvsSettingsHelper.Set<uint>(Vault, InstanceId, nameof(RetrainIntervalInDays), value);
		}

		internal long? LastTrainedDuration
		{
			get
			{
				// long.MinValue is the null sentinel: setting null stores it and reading it back
				// yields null.
				var duration = NvsSettingsHelper.Get<long>(Vault, InstanceId, nameof(LastTrainedDuration), long.MinValue);
				return duration == long.MinValue ? null : new long?(duration);
			}
			set
			{
				NvsSettingsHelper.Set<long?>(Vault, InstanceId, nameof(LastTrainedDuration), value ?? long.MinValue);
			}
		}

		internal DashboardModelStatus ModelStatus
		{
			get => NvsSettingsHelper.Get<DashboardModelStatus>(Vault, InstanceId, nameof(ModelStatus));
			set => NvsSettingsHelper.Set<DashboardModelStatus>(Vault, InstanceId, nameof(ModelStatus), value);
		}

		internal uint MinimumDocumentsPerClass
		{
			// Unlike most properties here, no default is passed, so a missing value depends on
			// NvsSettingsHelper's own behaviour.
			get => NvsSettingsHelper.Get<uint>(Vault, InstanceId, nameof(MinimumDocumentsPerClass));
			set => NvsSettingsHelper.Set<uint>(Vault, InstanceId, nameof(MinimumDocumentsPerClass), value);
		}

		/// <summary>
		/// Not persisted: every new instance starts at false, regardless of what another object for
		/// the same instance has set.
		/// </summary>
		internal bool TrainingInProgress { get; set; } = false;

		internal bool TrainingInterrupted
		{
			get => NvsSettingsHelper.Get<bool>(Vault, InstanceId, nameof(TrainingInterrupted), false);
			set => NvsSettingsHelper.Set<bool>(Vault, InstanceId, nameof(TrainingInterrupted), value);
		}
	}
}

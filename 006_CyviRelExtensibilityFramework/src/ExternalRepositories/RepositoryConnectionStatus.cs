/*
 * Works out the state a connector instance shows in the status list from its configuration, host
 * status, validation findings and authentication flags, all set once by the constructor. Status
 * runs its checks in a fixed order: a missing configuration gives Error, then disabled gives
 * Disabled, then error findings or a missing common-user login give Error, then a host state other
 * than Enabled gives Error. Past those checks, having no warnings and every required user logged
 * in gives Enabled, and anything else gives Warning. IsRunning and the Required properties are
 * built from Status and AuthType. The getters also handle a null Configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.ExternalRepositories;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain;

namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
	/// <summary>
	/// Represents all the necessary information for a connector instance to be shown in the status list.
	/// </summary>
	public class RepositoryConnectionStatus
	{
		public string InstanceId { get; private set; }
		public string DomainId { get; private set; }
		public RepositoryConnectorConfiguration Configuration { get; private set; }
		public ConnectionStatus StatusInHost { get; private set; }
		public List<ValidationFinding> Findings { get; private set; }
		public bool CommonUserAuthenticated { get; private set; }
		public bool IndexerUserAuthenticated { get; private set; }
        public bool PermissionsUserAuthenticated { get; private set; }

        public bool Enabled
		{
			get
			{
				// Without a configuration the instance reads as not enabled, but Status checks for
				// null first and reports Error, not Disabled.
				if (null == this.Configuration)
                {
					return false;
                }

				return this.Configuration.Declaration.Enabled;
			}
		}

		/// <summary>
		/// A null Configuration makes displayName null, so both a missing configuration and a blank
		/// or whitespace-only display name fall back to InstanceId.
		/// </summary>
		public string Name
		{
			get
			{
				string displayName = this.Configuration?.Declaration.DisplayName;
				return string.IsNullOrWhiteSpace(displayName)
					? InstanceId // Fallback, e.g. when connection has not been configured yet
					: displayName;
			}
		}

		public ExtensionAuthenticationMode AuthType
		{
			get
			{
				// Using CommonIndexer as the default makes both CommonUserAuthenticationRequired
				// and IndexerUserAuthenticationRequired false for an unconfigured instance.
				if (null == this.Configuration)
				{
					return ExtensionAuthenticationMode.CommonIndexer;
				}

				return Configuration.Declaration.AuthenticationMode;
			}
		}

		public DomainStatus Status
		{
			get
			{
				if (null == this.Configuration)
				{
					return DomainStatus.Error;
				}

				// A disabled instance reports Disabled even if it has error findings, because this
				// check comes before the findings check.
				if(false == this.Enabled)
				{
					return DomainStatus.Disabled;
				}

				// ERROR - General error, configuration might be wrong.
				if (null != this.Findings
						&& this.Findings.Any(f => f.Type == ValidationFindingType.Error)
					|| (this.CommonUserAuthenticationRequired && false == this.CommonUserAuthenticated)
					)
				{
					// The && binds tighter than ||, so the null check on Findings guards only the
					// Any call; the common-user condition is tested on its own.
					return DomainStatus.Error;
				}

				// ERROR - Fatal error in host
				if (null != this.StatusInHost && this.StatusInHost.State != CyviRel.Extensibility.ExternalRepositories.ConnectionState.Enabled)
				{
					// A null StatusInHost skips this check, so a missing host status does not
					// count as an error.
					return DomainStatus.Error;
				}

				// RUNNING - No errors, indexer authentication ok and is running
				if (null == this.Findings
					|| false == this.Findings.Any(f => f.Type == ValidationFindingType.Warning)
					)
				{
					// A null Findings counts as having no warnings. For example, enabled, no
					// findings, host Enabled, CommonIndexer mode and permissions not required
					// gives Enabled; the same state with one warning finding gives Warning.
					if (
							(false == this.IndexerUserAuthenticationRequired
								|| this.IndexerUserAuthenticated
							)
						&& (false == this.PermissionsUserAuthenticationRequired
                            || this.PermissionsUserAuthenticated
							)
						)
					{
						return DomainStatus.Enabled;
					}
				}
				
				// WARNING - Warnings in findings, or indexer or permissions user not authenticated
				return DomainStatus.Warning;
			}
		}

		/// <summary>
		/// Status is worked out again on each call, so Disabled and Error give false and the result
		/// follows the current inputs.
		/// </summary>
		public bool IsRunning
		{
			get
			{
				DomainStatus status = this.Status;
				return status == DomainStatus.Warning
					|| status == DomainStatus.Enabled;
			}
		}

		public bool CommonUserAuthenticationRequired
		{
			get
			{
				return this.AuthType == ExtensionAuthenticationMode.CommonUser;
			}
		}

		public bool IndexerUserAuthenticationRequired
		{
			get
			{
				// This is true for every mode except CommonIndexer, CommonUser included, so
				// CommonUser mode needs the indexer user logged in as well.
				return this.AuthType != ExtensionAuthenticationMode.CommonIndexer;
			}
		}

		/// <summary>
		/// The caller supplies this value, unlike the other two Required properties, which come
		/// from AuthType.
		/// </summary>
		public bool PermissionsUserAuthenticationRequired { get; }

		/// <summary>
		/// The arguments are stored without checks; null configuration, findings or host status are
		/// handled later by the getters.
		/// </summary>
		public RepositoryConnectionStatus(string instanceId, string domainId,
			RepositoryConnectorConfiguration configuration,
			ConnectionStatus statusInHost,
			List<ValidationFinding> findings,
			bool commonUserAuthenticated,
			bool indexerUserAuthenticated,
			bool permissionsUserAuthenticated,
            bool permissionsUserAuthenticationRequired
		)
		{
			this.InstanceId = instanceId;
			this.DomainId = domainId;
			this.Configuration = configuration;
			this.StatusInHost = statusInHost;
			this.Findings = findings;
			this.CommonUserAuthenticated = commonUserAuthenticated;
			this.IndexerUserAuthenticated = indexerUserAuthenticated;
			this.PermissionsUserAuthenticated = permissionsUserAuthenticated;
			this.PermissionsUserAuthenticationRequired = permissionsUserAuthenticationRequired;
        }
	}
}

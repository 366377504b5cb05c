using SolviVio.Configuration;
using SolviVio.Configuration.Domain;
using System.Collections.Generic;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypes
{
    /// <summary>
    /// Status of a ExternalObjectType connection.
    /// </summary>
    public class ExternalObjectTypeConnectionStatus : Applications.ConfiguredInstanceData<ExternalObjectTypeConfiguration>
    {
        /// <summary>
        /// Constructor; sets the instance data.
        /// </summary>
        /// <param name="instance">The instance name of the connection (not the domain name).</param>
        /// <param name="configuration">The declaration.</param>
        /// <param name="domainID">Which domain is it in</param>
        /// <param name="name">Which name was used for the configuration</param>
        /// <param name="findings">What validation errors were found.</param>
        /// <param name="objectTypeId">If known, what the assigned object type is.</param>
        /// <param name="isFull">if known, whether the results are full entries only.</param>
        public ExternalObjectTypeConnectionStatus(string instance, string domainID, string name,
            ExternalObjectTypeConfiguration configuration, List<SolviVio.Configuration.ValidationFinding> findings,
            int objectTypeId, bool? isFull)
            :base(instance, configuration, null)
        {
            // Name and domain ID are kept separate; for the creation tool the name is the
            // persistent ID rather than the instance name.
            this.DomainId = domainID;
            this.Name = name;
            this.Findings = findings;
            this.ObjectTypeId = objectTypeId;
            this.IsFull = isFull;
        }

        /// <summary>
        /// Which domain this belongs to.
        /// </summary>
        public string DomainId
        {
            get;
            private set;
        }

        /// <summary>
        /// Which name this connection uses. For object types, this is the instance name; for the creation tool (domain itself) it is the PersistentID.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Which object type this is for
        /// </summary>
        public int ObjectTypeId
        {
            get;
            private set;
        }

        /// <summary>
		/// If known, whether the results are full entries only.
		/// </summary>
		public bool? IsFull
        {
            get;
            private set;
        }

        /// <summary>
        /// The validation errors (if any).
        /// </summary>
        public List<SolviVio.Configuration.ValidationFinding> Findings
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns whether the instance is enabled or not.
        /// </summary>
        public bool Enabled
        {
            get
            {
                // A status without configuration reports disabled here and Error from Status.
                if (this.Configuration == null)
                    return false;

                return this.Configuration.Enabled;
            }
        }

        /// <summary>
        /// Returns the status of the instance.
        /// </summary>
        public DomainStatus Status
        {
            get
            {
                // A missing configuration is reported as an error, not as disabled.
                if (this.Configuration == null)
                    return DomainStatus.Error;

                if (!this.Enabled)
                    return DomainStatus.Disabled;

                // Status never returns Running; IsRunning also accepts Running so other status
                // values keep working.
                return DomainStatus.Enabled;
            }
        }

        /// <summary>
        /// Is this component currently running.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                var status = this.Status;
                if(status == DomainStatus.Enabled
                    || status == DomainStatus.Running)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Options serializable by the M-Files serialization system.
    ///
    /// See <see cref="AclOptions"/> and <see cref="PermissionsOptions"/> for details.
    /// </summary>
    [Serializable]
    [DataContract]
    public class SerializableAclOptions : AclOptions
    {
        /// <summary>
        /// Storage variable for <see cref="EnforceAcls"/>.
        /// </summary>
        [DataMember(Name = "EnforeceAcls", EmitDefaultValue = false)]
        public bool EnforceAclsData { get; set; }

        /// <summary>
        /// Storage variable for <see cref="EnforceAclsForFolderContents"/>.
        /// </summary>
        [DataMember(Name = "EnforceAclsForFolderContents", EmitDefaultValue = false)]
        public bool EnforceAclsForFolderContentsData { get; set; }

        /// <summary>
        /// Storage variable for <see cref="NamedAclUsage"/>.
        /// </summary>
        [DataMember(Name = "NamedAclUsage", EmitDefaultValue = false)]
        public NamedAclUsage NamedAclUsageData { get; set; }

        /// <summary>
        /// Storage variable for <see cref="NamedAclId"/>.
        /// </summary>
        [DataMember(Name = "NamedAclId", EmitDefaultValue = false)]
        public int? NamedAclIdData { get; set; }

        /// <summary>
        /// Storage variable for <see cref="IndependentAclForManagedObjects"/>.
        /// </summary>
        [DataMember(Name = "IndependentAclForManagedObjects", EmitDefaultValue = false)]
        public bool IndependentAclForManagedObjectsData { get; set; }

        /// <summary>
        /// See <see cref="AclOptions.EnforceAcls"/>
        /// </summary>
        public override bool EnforceAcls => this.EnforceAclsData;

        /// <summary>
        /// See <see cref="AclOptions.EnforceAclsForFolderContents"/>
        /// </summary>
        public override bool EnforceAclsForFolderContents => this.EnforceAclsForFolderContentsData;

        /// <summary>
        /// See <see cref="AclOptions.NamedAclUsage"/>
        /// </summary>
        public override NamedAclUsage NamedAclUsage => this.NamedAclUsageData;

        /// <summary>
        /// See <see cref="AclOptions.NamedAclId"/>
        /// </summary>
        public override int? NamedAclId => this.NamedAclIdData;

        /// <summary>
        /// See <see cref="AclOptions.IndependentAclForManagedObjects"/>
        /// </summary>
        public override bool IndependentAclForManagedObjects => this.IndependentAclForManagedObjectsData;

        /// <summary>
        /// Empty.
        /// </summary>
        public SerializableAclOptions()
        {
            // The Magstack will take care of everything.
        }

        /// <summary>
        /// The magstack initializer.
        /// </summary>
        /// <param name="local">The local object to initialize from.</param>
        public SerializableAclOptions(AclOptions local)
        {
            // Copies each value once; later changes to the local object are not reflected.
            this.EnforceAclsData = local.EnforceAcls;
            this.EnforceAclsForFolderContentsData = local.EnforceAclsForFolderContents;
            this.NamedAclUsageData = local.NamedAclUsage;
            this.NamedAclIdData = local.NamedAclId;
            this.IndependentAclForManagedObjectsData = local.IndependentAclForManagedObjects;
        }
    }

    /// <summary>
    /// Options serializable by the M-Files serialization system.
    ///
    /// See <see cref="AssociationOptions"/> for details.
    /// </summary>
    [Serializable]
    [DataContract]
    public class SerializableAssociationOptions : AssociationOptions
    {
        /// <summary>
        /// Storage variable for <see cref="AssociationMethods"/>.
        /// </summary>
        [DataMember(Name = "AssociationMethods", EmitDefaultValue = false)]
        public SerializableUserAssociationMethod[] AssociationMethodsData { get; set; }

        /// <summary>
        /// Storage variable for <see cref="LoginUserAssociation"/>. 
        /// </summary>
        [DataMember(Name = "LoginUserAssociation", EmitDefaultValue = false)]
        public bool LoginUserAssociationData { get; set; }

        /// <summary>
        /// Storage variable for <see cref="LoginGroupAssociation"/>.
        /// </summary>
        [DataMember(Name = "LoginGroupAssociation", EmitDefaultValue = false)]
        public LoginGroupAssociation LoginGroupAssociationData { get; set; }

        /// <summary>
        /// Storage variable for <see cref="GroupReplication"/>.
        /// </summary>
        [DataMember(Name = "GroupReplication", EmitDefaultValue = false)]
        public bool GroupReplicationData { get; set; }

        /// <summary>
        /// See <see cref="AssociationOptions.AssociationMethods"/>
        /// </summary>
        public override IEnumerable<UserAssociationMethod> AssociationMethods => this.AssociationMethodsData;

        /// <summary>
        /// See <see cref="AssociationOptions.LoginUserAssociation"/>.
        /// </summary>
        public override bool LoginUserAssociation => this.LoginUserAssociationData;

        /// <summary>
        /// See <see cref="AssociationOptions.LoginGroupAssociation"/>
        /// </summary>
        public override LoginGroupAssociation LoginGroupAssociation => this.LoginGroupAssociationData;

        /// <summary>
        /// See <see cref="AssociationOptions.GroupReplication"/>
        /// </summary>
        public override bool GroupReplication => this.GroupReplicationData;

        /// <summary>
        /// Empty
        /// </summary>
        public SerializableAssociationOptions()
        {
            // The Magstack will take care of everything.
        }

        /// <summary>
        /// Constructor initializing everything from the local object.
        /// </summary>
        /// <param name="local">the local object to use as a source for values.</param>
        public SerializableAssociationOptions(AssociationOptions local)
        {
            // A null method list stays null, which EmitDefaultValue = false then leaves out of the
            // serialized form.
            this.AssociationMethodsData = local.AssociationMethods?.Select(am => new SerializableUserAssociationMethod(am)).ToArray();
            this.LoginUserAssociationData = local.LoginUserAssociation;
            this.LoginGroupAssociationData = local.LoginGroupAssociation;
            this.GroupReplicationData = local.GroupReplication;
        }
    }

    /// <summary>
    /// Mirrors CombinedIndexingOptions through serializable Data properties that the overrides read
    /// back.
    /// </summary>
    [Serializable]
    [DataContract]
    public class SerializableCombinedIndexingOptions : CombinedIndexingOptions
    {
        /// <summary>
        /// Storage variable for <see cref="Enabled"/>.
        /// </summary>
        [DataMember(Name = "Enabled", EmitDefaultValue = false)]
        public bool EnabledData { get; set; }

        /// <summary>
        /// Storage variable for <see cref="FolderCrawlerOptions"/>.
        /// </summary>
        [DataMember(Name = "FolderCrawlerOptions", EmitDefaultValue = false)]
        public SerializableFolderCrawlerOptions FolderCrawlerOptionsData { get; set; }

        /// <summary>
        /// Storage variable for <see cref="NotifyServerAboutChangesDuringIndexing"/>.
        /// </summary>
        [DataMember(Name = "NotifyServerAboutChangesDuringIndexing", EmitDefaultValue = false)]
        public bool NotifyServerAboutChangesDuringIndexingData { get; set; }

        /// <summary>
        /// Storage variable for <see cref="ParallelIndexing"/>.
        /// </summary>
        [DataMember(Name = "ParallelIndexing", EmitDefaultValue = false)]
        public SerializableParallelIndexingOptions ParallelIndexingData { get; set; }

        /// <summary>
        /// See <see cref="CombinedIndexingOptions.Enabled"/>.
        /// </summary>
        public override bool Enabled => this.EnabledData;

        /// <summary>
        /// See <see cref="CombinedIndexingOptions.FolderCrawlerOptions"/>.
        /// </summary>
        public override FolderCrawlerOptions FolderCrawlerOptions => this.FolderCrawlerOptionsData;

        /// <summary>
        /// See <see cref="CombinedIndexingOptions.NotifyServerAboutChangesDuringIndexing"/>.
        /// </summary>
        public override bool NotifyServerAboutChangesDuringIndexing => this.NotifyServerAboutChangesDuringIndexingData;

        /// <summary>
        /// See <see cref="CombinedIndexingOptions.ParallelIndexing"/>.
        /// </summary>
        public override ParallelIndexingOptions ParallelIndexing => this.ParallelIndexingData;

        /// <summary>
        /// Empty.
        /// </summary>
        public SerializableCombinedIndexingOptions()
        { /* The Magstack will take care of everything. */ }

        /// <summary>
        /// The magstack initializer
        /// </summary>
        /// <param name="local">The local object to initialize from.</param>
        public SerializableCombinedIndexingOptions(CombinedIndexingOptions local)
        {
            // A null nested option stays null, and each non-null one is converted to its
            // serializable form so the whole graph can be serialized.
            this.EnabledData = local.Enabled;
            this.FolderCrawlerOptionsData = local.FolderCrawlerOptions == null ? null : new SerializableFolderCrawlerOptions(local.FolderCrawlerOptions);
            this.NotifyServerAboutChangesDuringIndexingData = local.NotifyServerAboutChangesDuringIndexing;
            this.ParallelIndexingData = local.ParallelIndexing == null ? null : new SerializableParallelIndexingOptions(local.ParallelIndexing);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MFilesAPI;
using CyviRel.Extensibility.Common;

namespace CyviRel.Extensibility.IntelligenceServices
{
    /// <summary>
    /// Metadata suggestion which Intelligence Service returns to indicate identified VaultReferences.
    /// </summary>
    [Serializable]
    public class VaultReferenceMetadataSuggestion : MetadataSuggestion
    {
        /// <summary>
        /// The ObjID pointed to by the suggestion
        /// </summary>
        public ObjID ObjId { get; private set; }

        /// <summary>
        /// Parameterless constructor kept private so the type can only be built through the public
        /// overloads, which always pass a type and confidence to the base class.
        /// </summary>
        private VaultReferenceMetadataSuggestion() { }

        /// <summary>
        /// Constructor which initialices a VaultReference suggestion with a confidence and a type.
        /// </summary>
        /// <param name="type">The type of property to which this suggestion applies</param>
        /// <param name="objid">The identity of the referenced object</param>
        /// <param name="confidence">Confidence value between 0.0 and 1.0 (inclusive). 
        /// The definition range is pre-defined depending on the MetadataRequestType,
        /// e.g. for SelectedTerms the range varies from 0.0 (not related at all)
        /// to 1.0 (perfect match, should be used carefully).</param>
        public VaultReferenceMetadataSuggestion(string type, ObjID objid, double confidence) : this(type, objid, confidence, false, "") { }

        /// <summary>
        /// Constructor which initialices a VaultReference suggestion with a confidence and a type.
        /// </summary>
        /// <param name="type">The type of property to which this suggestion applies</param>
        /// <param name="objId">The identity of the referenced object</param>
        /// <param name="confidence">Confidence value between 0.0 and 1.0 (inclusive). 
        /// The definition range is pre-defined depending on the MetadataRequestType,
        /// e.g. for SelectedTerms the range varies from 0.0 (not related at all)
        /// to 1.0 (perfect match, should be used carefully).</param>
        /// <param name="isTrustedByDefault">A suggestion that is trusted by default. If considerSuggestionsTrustedByDefaultForInstantAssignments is enabled, these can be automatically assigned to a document.</param>
        public VaultReferenceMetadataSuggestion(string type, ObjID objId, double confidence, bool isTrustedByDefault) : this(type, objId, confidence, isTrustedByDefault, "") { }

        /// <summary>
        /// Constructor which initialices a VaultReference suggestion with a confidence and a type.
        /// </summary>
        /// <param name="type">The type of property to which this suggestion applies</param>
        /// <param name="objId">The identity of the referenced object</param>
        /// <param name="confidence">Confidence value between 0.0 and 1.0 (inclusive).
        /// The definition range is pre-defined depending on the MetadataRequestType,
        /// e.g. for SelectedTerms the range varies from 0.0 (not related at all)
        /// to 1.0 (perfect match, should be used carefully).</param>
        /// <param name="isTrustedByDefault">A suggestion that is trusted by default. If considerSuggestionsTrustedByDefaultForInstantAssignments is enabled, these can be automatically assigned to a document.</param>
        /// <param name="reason"></param>
        public VaultReferenceMetadataSuggestion(string type, ObjID objId, double confidence, bool isTrustedByDefault, string reason) : base(type, confidence, isTrustedByDefault, reason)
        {
            // ObjId is stored as given, with no null check; ValueEquals and GetValueHashCode
            // dereference it, so a null objId makes both throw later rather than here.
            this.ObjId = objId;
        }

        /// <summary>
        /// See the base class, <see cref="MetadataSuggestion.ValueEquals(MetadataSuggestion)"/>, for more information.
        /// </summary>
        public override bool ValueEquals(MetadataSuggestion suggestion)
        {
            // Only another VaultReferenceMetadataSuggestion can be value equal; any other subclass
            // or null falls through to false.
            if (suggestion is VaultReferenceMetadataSuggestion other)
            {
                // Same instance short-circuits before any field is read.
                if (object.ReferenceEquals(this, other))
                    return true;

                // Type.Equals is called on this instance's Type, so a null Type throws here even
                // though GetValueHashCode tolerates it.
                if (Type.Equals(other.Type))
                    if (this.ObjId.ID.Equals(other.ObjId.ID))
                        if (this.ObjId.Type.Equals(other.ObjId.Type) && EqualityHelper.Equals<string>(this.ObjId.ExternalRepositoryName, other.ObjId.ExternalRepositoryName))
                            if (EqualityHelper.Equals<string>(ObjId.ExternalRepositoryObjectID, other.ObjId.ExternalRepositoryObjectID))
                                return true;
            }
            // Confidence, trust flag and reason are deliberately not compared, so two suggestions
            // for the same object with different confidences count as equal.
            return false;
        }

        /// <summary>
        /// See the base class, <see cref="MetadataSuggestion.GetValueHashCode"/>, for more information.
        /// </summary>
        /// <returns></returns>
        public override int GetValueHashCode()
        {
            // Starts at zero so a null Type still yields a hash built only from the object
            // identity.
            int hashCode = 0;

            if (Type != null)
                hashCode = Type.GetHashCode();

            // Multiplying by 127 repeatedly overflows int quickly; unchecked lets it wrap instead
            // of throwing even under a checked build.
            unchecked
            {
                // ReSharper disable NonReadonlyFieldInGetHashCode
                hashCode = hashCode * 127;
                // Each field is folded in as hash = hash * 127 + field, so order matters. For
                // example Type hash 0, ID 5, Type 2 gives (0 * 127 + 5) * 127 + 2 = 637 before the
                // repository fields.
                hashCode += ObjId.ID;
                hashCode = hashCode * 127;
                hashCode += ObjId.Type;
                hashCode = hashCode * 127;
                // A null repository name adds nothing but the multiply still happens, keeping
                // later fields at the same positional weight.
                if (ObjId.ExternalRepositoryName != null)
                    hashCode += ObjId.ExternalRepositoryName.GetHashCode();
                hashCode = hashCode * 127;
                if (ObjId.ExternalRepositoryObjectID != null)
                    hashCode += ObjId.ExternalRepositoryObjectID.GetHashCode();
                // ReSharper restore NonReadonlyFieldInGetHashCode
            }

            // Uses exactly the fields ValueEquals compares, so value-equal suggestions always
            // produce the same hash.
            return hashCode;
        }

        /// <summary>
        /// Produces a new suggestion sharing this ObjId instance; only type, confidence, trust flag
        /// and reason change.
        /// </summary>
        public override MetadataSuggestion Rebrand(string type, double confidence, bool isTrustedByDefault, string reason)
        {
            // Annotations and CustomData are not carried over to the new instance.
            return new VaultReferenceMetadataSuggestion(type, this.ObjId, confidence, isTrustedByDefault, reason);
        }
    }

    /// <summary>
    /// Collection type that contains Intelligence Service metadata suggestions.
    /// Returned by IIntelligenceService.GetMetadataFromContent
    /// </summary>
    [Serializable]
    public class MetadataSuggestionCollection : Collection<MetadataSuggestion>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public MetadataSuggestionCollection()
            : base()
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="metadataSuggestions">Collection of suggestions used to initialize this collection</param>
        public MetadataSuggestionCollection(IEnumerable<MetadataSuggestion> metadataSuggestions)
            : base(metadataSuggestions.ToList())
        { }
    }

    /// <summary>
    /// Metadata request base class.
    /// </summary>
    [Serializable]
    public class MetadataRequest
    {
        /// <summary>
        /// Rephrase the request replacing the existing requested terms and custom data values.
        /// </summary>
        /// <param name="originalMetadataRequest"></param>
        /// <param name="requestedTerms"></param>
        /// <param name="customData"></param>
        /// <returns></returns>
        public static MetadataRequest Rephrase(MetadataRequest originalMetadataRequest, IEnumerable<string> requestedTerms, string customData)
        {
            // Everything except requested terms and custom data is taken from the original; the
            // original request is not modified.
            return new MetadataRequest(
                originalMetadataRequest.ExistingMetadata,
                originalMetadataRequest.FileContents,
                requestedTerms,
                originalMetadataRequest.ObjectType,
                originalMetadataRequest.TargetObject,
                customData
            );
        }

        /// <summary>
        /// Create a request for the repository object data - Object and Files
        /// </summary>
        /// <param name="repositoryObjectData"></param>
        /// <param name="requestedTerms"></param>
        /// <param name="customData"></param>
        /// <returns></returns>
        public static MetadataRequest ForRepositoryObject(RepositoryObjectData repositoryObjectData, IEnumerable<string> requestedTerms, string customData)
        {
            // Both ObjectType and TargetObject come from the same ObjVer, so they always agree for
            // requests built here.
            return new MetadataRequest(
                repositoryObjectData.ObjectVersionAndProperties.Properties,
                (FileContentSourceCollection)repositoryObjectData.FileContents,
                requestedTerms,
                repositoryObjectData.ObjectVersionAndProperties.ObjVer.Type,
                repositoryObjectData.ObjectVersionAndProperties.ObjVer,
                customData
            );
        }

        /// <summary>
        /// At the time of the call, this contains the metadata for the properties,
        /// in the terms that they had at the time of this request (i.e., before any metadata changes were made).
        /// <para>Note that some of the properties may have no value.</para>
        /// </summary>
        public PropertyValues ExistingMetadata { get; }

        /// <summary>
        /// At the time of the call, this contains the file contents of a file for the object.
        /// </summary>
        public FileContentSourceCollection FileContents { get; }

        /// <summary>
        /// Array of the M-Files property definition identifiers for which the feature
        /// is trying to identify values for.
        /// </summary>
        public IEnumerable<string> RequestedTerms { get; }

        /// <summary>
        /// Type of the M-Files object, may be null if the request is for determining the object type.
        /// </summary>
        public int ObjectType { get; } = -1;

        /// <summary>
        /// Target object for which the metadata is being requested.
        /// May be null if the request is for determining the object type.
        /// </summary>
        public ObjVer TargetObject { get; }

        /// <summary>
        /// Gets the custom data of this MetadataRequest.
        /// </summary>
        public string CustomData { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataRequest"/> class.
        /// </summary>
        /// <param name="existingMetadata">The existing metadata.</param>
        /// <param name="fileContents">The file contents.</param>
        /// <param name="customData">The custom data.</param>
        protected internal MetadataRequest(PropertyValues existingMetadata, FileContentSourceCollection fileContents, string customData)
        {
            // This overload leaves RequestedTerms null, ObjectType at -1 and TargetObject null,
            // the shape used when the object type is still unknown.
            this.ExistingMetadata = existingMetadata;
            this.FileContents = fileContents;
            this.CustomData = customData;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataRequest"/> class.
        /// </summary>
        /// <param name="existingMetadata">The existing metadata.</param>
        /// <param name="fileContents">The file contents.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="targetObject">The target object.</param>
        /// <param name="customData">The custom data.</param>
        protected internal MetadataRequest(PropertyValues existingMetadata, FileContentSourceCollection fileContents, int objectType, ObjVer targetObject, string customData)
        {
            // RequestedTerms stays null with this overload, so consumers must handle a missing
            // term list.
            this.ExistingMetadata = existingMetadata;
            this.FileContents = fileContents;
            this.CustomData = customData;
            this.ObjectType = objectType;
            this.TargetObject = targetObject;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataRequest"/> class.
        /// </summary>
        /// <param name="existingMetadata">The existing metadata.</param>
        /// <param name="fileContents">The file contents.</param>
        /// <param name="requestedTerms">The property definitions which need to be analyzed.</param>
        /// <param name="objectType">The type of the object which will be derived from <paramref name="targetObject"/>.</param>
        /// <param name="targetObject">The target object of the metadata.</param>
        /// <param name="customData">The custom data.</param>
        protected internal MetadataRequest(PropertyValues existingMetadata, FileContentSourceCollection fileContents, IEnumerable<string> requestedTerms, int objectType, ObjVer targetObject, string customData)
        {
            // All references are stored as given, with no copy and no null check.
            this.ExistingMetadata = existingMetadata;
            this.FileContents = fileContents;
            this.RequestedTerms = requestedTerms;
            this.CustomData = customData;
            this.ObjectType = objectType;
            this.TargetObject = targetObject;
        }
    }

    /// <summary>
    /// Result object returned by an Intelligence Service when metadata is requested
    /// </summary>
    [Serializable]
    public class MetadataResult
    {
        /// <summary>
        /// Name of the intelligence service returning the result.
        /// </summary>
        public string Service { get; set; }

        /// <summary>
        /// Indicates whether the metadata suggestions are cacheable or not.
        /// </summary>
        public bool Cacheable { get; set; } = true;

        /// <summary>
        /// List of MetadataSuggestions for the object
        /// </summary>
        public MetadataSuggestionCollection Suggestions { get; } = new MetadataSuggestionCollection();

        /// <summary>
        /// Default constructor
        /// </summary>
        public MetadataResult()
        {
        }

        /// <summary>
        /// Constructor
        /// <para>Note: See the additional overloads of the constructor.</para>
        /// </summary>
        /// <param name="metadataSuggestions">Collection of suggestions the result will contain</param>
        public MetadataResult(IEnumerable<MetadataSuggestion> metadataSuggestions)
        {
            // The collection is copied with ToList, so later changes to the source sequence do not
            // affect this result; a null sequence throws.
            this.Suggestions = new MetadataSuggestionCollection(metadataSuggestions);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="metadataSuggestion">The result initialized to contain this Metadata suggestion</param>
        public MetadataResult(MetadataSuggestion metadataSuggestion)
        {
            // A null suggestion is added as a null element rather than rejected.
            this.Suggestions = new MetadataSuggestionCollection() { metadataSuggestion };
        }
    }
}

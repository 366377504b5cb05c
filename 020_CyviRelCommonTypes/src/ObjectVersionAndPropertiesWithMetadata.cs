/*
 * Extends ObjectVersionEx with property values that carry metadata, an access control list and
 * client permissions; the native base part is mapped through DocVerEx. Constructing from values
 * always gives a new, empty client permissions object.
 */
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	[NativeType("CMF_ObjectVersionAndPropertiesWithMetadata", BaseTypeMember = "DocVerEx")]
	public class ObjectVersionAndPropertiesWithMetadata : ObjectVersionEx
	{
		[NativeMember(Name = "PropValArr")]
		public PropertyValueWithMetadataCollection PropertyValues { get; set; } = new PropertyValueWithMetadataCollection();

		[NativeMember(Name = "ACL", IsPointer = true)]
		public AccessControlList Acl { get; set; } = new AccessControlList();

		[NativeMember(Name = "ObjectPermissionsForClient", IsPointer = true)]
		public ObjectPermissionsForClient ObjectPermissionsForClient { get; set; } = new ObjectPermissionsForClient();

		public ObjectVersionAndPropertiesWithMetadata()
		{
		}

		/// <summary>
		/// Goes through the three-argument constructor with the source's own PropertyValues and Acl
		/// instances, so the copy and the source share them.
		/// </summary>
		public ObjectVersionAndPropertiesWithMetadata(ObjectVersionAndPropertiesWithMetadata source)
			: this(source, source.PropertyValues, source.Acl)
		{
		}

		public ObjectVersionAndPropertiesWithMetadata(ObjectVersionEx objectVersion, PropertyValueWithMetadataCollection properties, AccessControlList acl)
			: base(objectVersion.ObjectLevelInfo, objectVersion)
		{
			PropertyValues = properties;
			Acl = acl;
			ObjectPermissionsForClient = new ObjectPermissionsForClient();
		}
	}
}

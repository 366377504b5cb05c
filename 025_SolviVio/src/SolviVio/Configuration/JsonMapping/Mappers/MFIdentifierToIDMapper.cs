/*
 * Claims members linked to a VaultElementReferenceAttribute and sets an MFIdentiferToIDConverter
 * built from the shared resolver and that attribute's AttributeType.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reflection;

namespace SolviVio.Configuration.JsonMapping.Mappers
{
	public class MFIdentifierToIDMapper : IJsonValueMapper
	{
		public IMFIdentiferResolver Resolver { get; private set; }

		/// <summary>
		/// The vault overload wraps the vault in an MFIdentiferResolver, and a null resolver
		/// throws.
		/// </summary>
		public MFIdentifierToIDMapper(MFilesAPI.Vault vault) : this(new MFIdentiferResolver(vault))
		{ }

		public MFIdentifierToIDMapper(IMFIdentiferResolver resolver)
		{
			if (resolver == null)
				throw new ArgumentNullException(nameof(resolver));

			this.Resolver = resolver;
		}

		public bool CanMap(DataMemberInfo dm, JsonMappingAttribute mapAttr)
		{
			return GetVaultElementReferenceAttribute(dm) != null;
		}

		public JsonValueMapping CreateMapping(DataMemberInfo dm, JsonMappingAttribute mapAttr, JsonValueMapping mapping)
		{
			var attrType = GetVaultElementReferenceAttribute(dm).AttributeType;
			mapping.Converter = new Converters.MFIdentiferToIDConverter(Resolver, attrType);
			return mapping;
		}

		/// <summary>
		/// An attribute on the member itself wins. Otherwise the first attribute on the member's
		/// underlying type whose RefMember equals the member's name is used, and null means the
		/// mapper does not apply.
		/// </summary>
		public VaultElementReferenceAttribute GetVaultElementReferenceAttribute(DataMemberInfo dm)
		{
			var attr = dm.GetAttribute<VaultElementReferenceAttribute>();
			if (attr != null)
				return attr;

			return dm.UnderlyingType.GetCustomAttributes(false)
				.Select(a => a as VaultElementReferenceAttribute)
				.FirstOrDefault(a => a != null && a.RefMember == dm.Name);
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.JsonMapping
{
	/// <summary>
	/// Wraps the both datamember and the wrapped member info for easy access.
	/// </summary>
	public class DataMemberInfo
	{
		/// <summary>
		/// The original member info.
		/// </summary>
		public MemberInfo MemberInfo { get; private set; }

		/// <summary>
		/// The data member attributes.
		/// </summary>
		public DataMemberAttribute DataMemberAttr { get; private set; }

		/// <summary>
		/// The type.
		/// </summary>
		public Type Type { get; private set; }

		/// <summary>
		/// The underlying (non-enumerable and non-nullable) type.
		/// </summary>
		public Type UnderlyingType { get; private set; }

		/// <summary>
		/// Whether this is nullable.
		/// </summary>
		public bool IsNullable { get; private set; }

		/// <summary>
		/// Whether this is an enumerable.
		/// </summary>
		public bool IsList { get; private set; }

		/// <summary>
		/// The name property.
		/// </summary>
		public string Name { get { return MemberInfo.Name; } }

        /// <summary>
        /// Member that declared this one when walking nested settings classes, or null for a
        /// top-level member; source and target paths are built by climbing this chain.
        /// </summary>
        public DataMemberInfo Parent { get; private set; }

        /// <summary>
        /// Only fields and properties carrying a DataMemberAttribute are accepted, because type
        /// extraction reads either FieldType or PropertyType.
        /// </summary>
        public DataMemberInfo(MemberInfo memberInfo, DataMemberAttribute dataMemberAttr, DataMemberInfo parent)
		{
			if (memberInfo == null)
				throw new ArgumentNullException(nameof(memberInfo));
			if (memberInfo.MemberType != MemberTypes.Field && memberInfo.MemberType != MemberTypes.Property)
				throw new ArgumentException("Must be a field or property member.", nameof(memberInfo));
			if (dataMemberAttr == null)
				throw new ArgumentNullException(nameof(dataMemberAttr));

			MemberInfo = memberInfo;
			DataMemberAttr = dataMemberAttr;
            Parent = parent;
            ExtractTypeInfo();
		}

		/// <summary>
		/// Returns the type's DataMember fields and properties, public and non-public, instance and
		/// static, sorted by DataMember Order. Members without the attribute are ignored.
		/// </summary>
		public static DataMemberInfo[] GetDataMembers(Type type, DataMemberInfo parent = null)
		{
			// The parent must describe the type being scanned, so that paths built from the parent
			// chain match the members returned.
			if (parent != null && parent.UnderlyingType != type)
				throw new ArgumentException("Parent's underlying type must match the type.");

			var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
			var result = new List<DataMemberInfo>();
			foreach (var member in type.GetMembers(flags))
			{
				if (member.MemberType != MemberTypes.Field && member.MemberType != MemberTypes.Property)
					continue;

				var dataMemberAttr = member.GetCustomAttribute<DataMemberAttribute>();
				if (dataMemberAttr == null)
					continue;

				result.Add(new DataMemberInfo(member, dataMemberAttr, parent));
			}

			return result.OrderBy(dm => dm.DataMemberAttr.Order).ToArray();
		}

		/// <summary>
		/// Nullable is checked before enumerable, so at most one of IsNullable and IsList is set.
		/// For example, int? gives int with IsNullable, List&lt;string&gt; gives string with
		/// IsList, and string stays string with neither.
		/// </summary>
		private void ExtractTypeInfo()
		{
			this.Type = (this.MemberInfo as FieldInfo)?.FieldType ?? (this.MemberInfo as PropertyInfo).PropertyType;

			this.UnderlyingType = ExtractTypeUnderlyingNullable();
			if (this.UnderlyingType != null)
			{
				this.IsNullable = true;
				return;
			}

			this.UnderlyingType = ExtractTypeUnderlyingEnumerable();
			if (this.UnderlyingType != null)
			{
				this.IsList = true;
				return;
			}

			this.UnderlyingType = this.Type;
		}

		private Type ExtractTypeUnderlyingNullable()
		{
			if (Type.IsGenericType && Type.GetGenericTypeDefinition() == typeof(Nullable<>))
			{
				return Nullable.GetUnderlyingType(this.Type);
			}

			return null;
		}

		private Type ExtractTypeUnderlyingEnumerable()
		{
			// String implements IEnumerable<char>, so it is excluded explicitly.
			if (typeof(string) == this.Type)
				return null;

			if (typeof(Array).IsAssignableFrom(this.Type))
			{
				return this.Type.GetElementType();
			}
			else if (this.Type.IsGenericType && this.Type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
			{
				return this.Type.GetGenericArguments()[0];
			}
			else
			{
				// A type that implements several IEnumerable<T> interfaces takes the first one
				// reflection reports.
				return this.Type
					.GetInterfaces()
					.Where((t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))
					.Select((t) => t.GenericTypeArguments[0])
					.FirstOrDefault();
			}
		}

		/// <summary>
		/// Gets the attributes in the member info that match the type.
		/// </summary>
		/// <typeparam name="T">The attribute type.</typeparam>
		/// <returns>The matching attributes.</returns>
		public IEnumerable<T> GetAttributes<T>() where T : Attribute
		{
			return this.MemberInfo.GetCustomAttributes<T>();
		}

		/// <summary>
		/// Gets the attribute in the member info that matches the type.
		/// </summary>
		public T GetAttribute<T>() where T : Attribute
		{
			return MemberInfo.GetCustomAttribute<T>();
		}
	}
}

using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.JsonAdaptor
{
	/// <summary>
	/// JSON adaptor for M-Files API <see cref="MFilesAPI.SearchCondition"/>.
	/// </summary>
	[Serializable]
	[DataContract]
	public class SearchConditionJA : MFJsonObjectAdaptor<MFilesAPI.SearchCondition>
	{
		/// <summary>
		/// With IsRequired, the data contract needs these members to be present when read back; the
		/// condition type is written with its short enum name.
		/// </summary>
		[DataMember(Name = "conditionType", Order = 1, IsRequired = true)]
		[JsonConverter(typeof(MFEnumJsonConverter))]
		public MFConditionType ConditionType { get; set; }

		[DataMember(Name = "expression", Order = 2, IsRequired = true)]
		public ExpressionJA Expression { get; set; }

		[DataMember(Name = "typedValue", Order = 3, IsRequired = true)]
		public TypedValueJA TypedValue { get; set; }

		/// <summary>
		/// The parameterless constructor loads from a fresh API condition, so Expression and
		/// TypedValue are not null before deserialization fills them.
		/// </summary>
		public SearchConditionJA()
			:this(new SearchConditionClass())
		{}

		/// <summary>
		/// Creates an instance that holds the information in an API object.
		/// </summary>
		/// <param name="searchCondition">SearchCondition object whose information to store in this app object.</param>
		public SearchConditionJA(MFilesAPI.SearchCondition searchCondition)
			: base(searchCondition)
		{}

		/// <summary>
		/// Loads the information from the specified API object and stores it in this app object.
		/// </summary>
		/// <param name="searchCondition">The object whose values to load.</param>
		public override void LoadApiObject(MFilesAPI.SearchCondition searchCondition)
		{
			if(null == searchCondition)
				throw new ArgumentNullException("searchCondition");

			this.ConditionType = searchCondition.ConditionType;
			this.Expression = new ExpressionJA(searchCondition.Expression);
			this.TypedValue = new TypedValueJA(searchCondition.TypedValue);
		}

		/// <summary>
		/// Converts from the app object class to the corresponding object class in the M-Files API.
		/// </summary>
		/// <param name="vault">The vault connection, if needed.</param>
		/// <returns>An API adaptor object.</returns>
		public override MFilesAPI.SearchCondition ToApiObject(MFilesAPI.Vault vault = null)
		{
			SearchConditionClass searchCondition = new SearchConditionClass();
			// A group negation flag is passed to the typed value only for a permissions expression
			// with a non-zero permissions type.
			bool isPermissionsTypeExpression = Expression.Type == MFExpressionType.MFExpressionTypePermissions && Expression.PermissionsType != 0;
			searchCondition.ConditionType = this.ConditionType;
			// Expression and TypedValue must be non-null here, otherwise a NullReferenceException
			// is thrown; Validate reports both cases.
			searchCondition.Expression = this.Expression.ToApiObject(vault);
			searchCondition.TypedValue = this.TypedValue.ToApiObject(vault, isPermissionsTypeExpression);
			return searchCondition;
		}

		/// <summary>
		/// Validates the item
		/// </summary>
		public override IEnumerable<ValidationFinding> Validate(Vault vault, string path)
		{
			if(null == this.Expression)
				yield return new ValidationFinding(ValidationFindingType.Error, path + ".expression", SolviVio.Configuration.Resources.TextResources.CannotBeNull);
			else
			{
				// The expression is validated with the condition path itself, while the typed
				// value gets a ".typedValue" suffix.
				foreach(var f in this.Expression.Validate(vault, path))
					yield return f;
			}

			if(null == this.TypedValue)
				yield return new ValidationFinding(ValidationFindingType.Error, path + ".typedValue", SolviVio.Configuration.Resources.TextResources.CannotBeNull);
			else
			{
				foreach(var f in this.TypedValue.Validate(vault, path + ".typedValue"))
					yield return f;
			}
		}
	}
}

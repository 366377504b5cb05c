namespace SolviVio.Configuration.JsonAdaptor
{
	using SolviVio.Configuration.Resources;

	using MFilesAPI;

	using Newtonsoft.Json;

	using System.Runtime.Serialization;

	/// <summary>
	/// Adapter class for the <see cref="Expression"/> COM class in the MFilesAPI.
	/// </summary>
	[System.Serializable]
	[DataContract]
	public class ExpressionJA : MFJsonObjectAdaptor<Expression>
	{
		/// <summary>
		/// Specifies the FullTextSearchFlags if <see cref="Type"/> == <see cref="MFExpressionType.MFExprTypeAnyField"/>.
		/// </summary>
		[DataMember(Order = 2, Name = "fullTextSearchFlags", EmitDefaultValue = false)]
		public FullTextSearchFlagsJA FullTextSearchFlags
		{ get; set; }

		/// <summary>
		/// Specifies the FileType if <see cref="Type"/> == <see cref="MFExpressionType.MFExprTypeFileValue"/>.
		/// </summary>
		[DataMember(Order = 3, Name = "fileType", EmitDefaultValue = false)]
		[JsonConverter(typeof(MFEnumJsonConverter))]
		public MFFileValueType FileType
		{ get; set; }

		/// <summary>
		/// Specifies the SegmentSize if <see cref="Type"/> == <see cref="MFExpressionType.MFExprTypeObjectIDSegment"/>.
		/// </summary>
		[DataMember(Order = 4, Name = "segmentSize", EmitDefaultValue = false)]
		public int SegmentSize
		{ get; set; }

		/// <summary>
		/// Specifies the PermissionsType if <see cref="Type"/> == <see cref="MFExpressionType.MFExprTypePermissions"/>.
		/// </summary>
		[DataMember(Order = 5, Name = "permissionsType", EmitDefaultValue = false)]
		[JsonConverter(typeof(MFEnumJsonConverter))]
		public MFPermissionsExpressionType PermissionsType
		{ get; set; }

		/// <summary>
		/// Specifies the DataFunction if <see cref="Type"/> else <see cref="MFExpressionType.MFExprTypeStatusValue"/> or <see cref="MFExpressionType.MFExprTypeTypedValue"/> or <see cref="MFExpressionType.MFExprTypePropertyValue"/>.
		/// </summary>
		[DataMember(Order = 6, Name = "dataFunction", EmitDefaultValue = false)]
		[JsonConverter(typeof(MFEnumJsonConverter))]
		public MFDataFunction DataFunction
		{ get; set; }

		/// <summary>
		/// Specifies the ParentChildBehavior if <see cref="Type"/> else <see cref="MFExpressionType.MFExprTypeTypedValue"/> or <see cref="MFExpressionType.MFExprTypePropertyValue"/>.
		/// </summary>
		[DataMember(Order = 7, Name = "parentChildBehavior", EmitDefaultValue = false)]
		[JsonConverter(typeof(MFEnumJsonConverter))]
		public MFParentChildBehavior ParentChildBehavior
		{ get; set; }

		/// <summary>
		/// Specifies the PropertyDef if <see cref="Type"/> else <see cref="MFExpressionType.MFExprTypeTypedValue"/> or <see cref="MFExpressionType.MFExprTypePropertyValue"/>.
		/// </summary>
		[DataMember(Order = 8, Name = "propertyDef", EmitDefaultValue = false)]
		[MFPropertyDef(AllowEmpty = true)]
		public MFIdentifier PropertyDef
		{ get; set; }

		/// <summary>
		/// Specifies the StatusType if <see cref="Type"/> else <see cref="MFExpressionType.MFExprTypeStatusValue"/>.
		/// </summary>
		[DataMember(Order = 10, Name = "statusType", EmitDefaultValue = false)]
		[JsonConverter(typeof(MFEnumJsonConverter))]
		public MFStatusType StatusType
		{ get; set; }

		/// <summary>
		/// Specifies the DataType if <see cref="Type"/> else <see cref="MFExpressionType.MFExprTypeTypedValue"/>.
		/// </summary>
		[DataMember(Order = 12, Name = "dataType", EmitDefaultValue = false)]
		[JsonConverter(typeof(MFEnumJsonConverter))]
		public MFDataType DataType
		{ get; set; }

		/// <summary>
		/// Specifies the ValueList if <see cref="Type"/> else <see cref="MFExpressionType.MFExprTypeTypedValue"/>.
		/// </summary>
		[DataMember(Order = 14, Name = "valueList", EmitDefaultValue = false)]
		[MFValueList(AllowEmpty = true, AllowObjTypes = true)]
		public MFIdentifier ValueList
		{ get; set; }

		/// <summary>
		/// Specifies the IndirectionLevels to use for the expression.
		/// </summary>
		[DataMember(Order = 15, Name = "indirectionLevels", EmitDefaultValue = false)]
		public PropertyDefOrObjectTypesJA IndirectionLevels
		{ get; set; }

		/// <summary>
		/// Specifies the type of expression
		/// </summary>
		[DataMember(Order = 1, Name = "type", IsRequired = true)]
		[JsonConverter(typeof(MFEnumJsonConverter))]
		public MFExpressionType Type
		{ get; set; }

		/// <summary>
		/// Initializes the <see cref="ExpressionJA"/> class.
		/// </summary>
		public ExpressionJA() : this(new ExpressionClass())
		{ }

		/// <summary>
		/// Initializes the <see cref="ExpressionJA"/> class.
		/// </summary>
		/// <param name="expression"></param>
		public ExpressionJA(Expression expression) : base(expression)
		{ }

		/// <summary>
		/// Creates an expression object from a JSON string.
		/// </summary>
		/// <param name="json"></param>
		/// <returns></returns>
		public static ExpressionJA FromJson(string json)
		{
			// Returns null when the JSON text is the literal null; malformed JSON throws from
			// Json.NET.
			return JsonConvert.DeserializeObject<ExpressionJA>(json);
		}

		/// <inheritdoc />
		public override void LoadApiObject(Expression expression)
		{
			// Checked before anything is assigned, so a null input leaves this adaptor unchanged.
			if (null == expression)
				throw new System.ArgumentNullException(nameof(expression));

			// Only the members that belong to this Type are loaded; members from an earlier load
			// keep their values.
			this.Type = expression.Type;

			// Each branch reads only the API members that are valid for that expression type.
			if (expression.Type == MFExpressionType.MFExprTypeAnyField)
				this.FullTextSearchFlags = new FullTextSearchFlagsJA(expression.DataAnyFieldFTSFlags);
			else if (expression.Type == MFExpressionType.MFExprTypeFileValue)
				this.FileType = expression.DataFileValueType;
			else if (expression.Type == MFExpressionType.MFExprTypeObjectIDSegment)
				this.SegmentSize = expression.DataObjectIDSegmentSegmentSize;
			else if (expression.Type == MFExpressionType.MFExprTypePermissions)
				this.PermissionsType = expression.DataPermissionsType;
			else if (expression.Type == MFExpressionType.MFExprTypePropertyValue)
			{
				// Property-value expressions have no DataType or ValueList; those members stay at
				// their defaults and are omitted from the JSON.
				this.DataFunction = expression.DataPropertyValueDataFunction;
				this.ParentChildBehavior = expression.DataPropertyValueParentChildBehavior;
				this.PropertyDef = new MFIdentifier(expression.DataPropertyValuePropertyDef);
			}
			else if (expression.Type == MFExpressionType.MFExprTypeStatusValue)
			{
				// Status expressions carry no ParentChildBehavior or PropertyDef.
				this.DataFunction = expression.DataStatusValueDataFunction;
				this.StatusType = expression.DataStatusValueType;
			}
			else if (expression.Type == MFExpressionType.MFExprTypeTypedValue)
			{
				// Typed-value expressions read the value list through an explicit MFIdentifier
				// conversion, while property-value expressions construct one with new.
				this.DataFunction = expression.DataTypedValueDataFunction;
				this.DataType = expression.DataTypedValueDatatype;
				this.ParentChildBehavior = expression.DataTypedValueParentChildBehavior;
				this.ValueList = (MFIdentifier)expression.DataTypedValueValueList;
			}

			// Empty indirection lists are skipped, so the member stays null and is left out of the
			// JSON.
			if (null != expression.IndirectionLevels &&
				expression.IndirectionLevels.Count > 0)
			{
				// The levels are wrapped here; later changes to the adaptor do not alter the API
				// expression.
				this.IndirectionLevels = new PropertyDefOrObjectTypesJA(expression.IndirectionLevels);
			}
		}

		/// <inheritdoc />
		public override Expression ToApiObject(Vault vault = null)
		{
			// A fresh API object is built on every call, so the result is never shared with the
			// one that was loaded.
			Expression result = new ExpressionClass();

			// Any type not listed here produces an expression with no Set call, so only its
			// indirection levels are applied.
			if (Type == MFExpressionType.MFExprTypeAnyField)
				result.SetAnyFieldExpression(this.FullTextSearchFlags);
			else if (Type == MFExpressionType.MFExprTypeFileValue)
				result.SetFileValueExpression(this.FileType);
			else if (Type == MFExpressionType.MFExprTypeObjectIDSegment)
				result.SetObjectIDSegmentExpression(this.SegmentSize);
			else if (Type == MFExpressionType.MFExprTypePermissions)
				result.SetPermissionExpression(this.PermissionsType);
			else if (Type == MFExpressionType.MFExprTypePropertyValue)
				result.SetPropertyValueExpression(this.ResolveID(this.PropertyDef, typeof(PropertyDef), vault), this.ParentChildBehavior, GetDataFunctionCallForExpression(this.DataFunction));
			else if (Type == MFExpressionType.MFExprTypeStatusValue)
				result.SetStatusValueExpression(this.StatusType, GetDataFunctionCallForExpression(this.DataFunction));
			else if (Type == MFExpressionType.MFExprTypeTypedValue)
				result.SetTypedValueExpression(this.DataType, this.ResolveID(this.ValueList, typeof(ObjType), vault), this.ParentChildBehavior, GetDataFunctionCallForExpression(this.DataFunction));

			// Null and empty are treated alike, matching how LoadApiObject skips an empty list.
			if (this.IndirectionLevels != null)
			{
				// The vault is passed on so that aliases and GUIDs inside the levels resolve the
				// same way as PropertyDef and ValueList.
				result.IndirectionLevels = this.IndirectionLevels.ToApiObject(vault);
			}

			// The caller receives the new expression object and owns it.
			return result;
		}

		/// <summary>
		/// Generates a DataFunctionCall object from a given function.
		/// </summary>
		public static DataFunctionCall GetDataFunctionCallForExpression(MFDataFunction dataFunction)
		{
			// A function value not listed below leaves the call with no data function set.
			DataFunctionCall result = new DataFunctionCallClass();

			// These functions have no argument stored in the JSON, so fixed arguments are used
			// below: 0 for the initial character group and 1000 for the integer segment size.
			if (dataFunction == MFDataFunction.MFDataFunctionDate)
				result.SetDataDate();
			else if (dataFunction == MFDataFunction.MFDataFunctionDaysFrom)
				result.SetDataDaysFrom();
			else if (dataFunction == MFDataFunction.MFDataFunctionDaysTo)
				result.SetDataDaysTo();
			else if (dataFunction == MFDataFunction.MFDataFunctionInitialCharGroup)
				result.SetDataInitialCharGroup(0);
			else if (dataFunction == MFDataFunction.MFDataFunctionIntegerSegment)
				result.SetDataIntegerSegment(1000);
			else if (dataFunction == MFDataFunction.MFDataFunctionLeftChars)
				throw new System.NotSupportedException(string.Format(TextResources.DataFunctionLeftCharsNotSupported));
			else if (dataFunction == MFDataFunction.MFDataFunctionMonth)
				result.SetDataMonth();
			else if (dataFunction == MFDataFunction.MFDataFunctionNoOp)
				result.SetDataNoOp();
			else if (dataFunction == MFDataFunction.MFDataFunctionYear)
				result.SetDataYear();
			else if (dataFunction == MFDataFunction.MFDataFunctionYearAndMonth)
				result.SetDataYearAndMonth();

			return result;
		}
	}
}

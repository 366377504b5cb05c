// Stands in for the search model of the document server's API (namespace MFilesAPI): expressions,
// data functions, search conditions and the property values that objects keep.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MFilesAPI
{
	public partial class DataFunctionCall
	{
		public MFDataFunction DataFunction { get; private set; } = MFDataFunction.MFDataFunctionNoOp;
		public int Parameter { get; private set; }

		public void SetDataNoOp() => DataFunction = MFDataFunction.MFDataFunctionNoOp;
		public void SetDataDate() => DataFunction = MFDataFunction.MFDataFunctionDate;
		public void SetDataDaysFrom() => DataFunction = MFDataFunction.MFDataFunctionDaysFrom;
		public void SetDataDaysTo() => DataFunction = MFDataFunction.MFDataFunctionDaysTo;
		public void SetDataMonth() => DataFunction = MFDataFunction.MFDataFunctionMonth;
		public void SetDataYear() => DataFunction = MFDataFunction.MFDataFunctionYear;
		public void SetDataYearAndMonth() => DataFunction = MFDataFunction.MFDataFunctionYearAndMonth;
		public void SetDataInitialCharGroup( int chars ) { DataFunction = MFDataFunction.MFDataFunctionInitialCharGroup; Parameter = chars; }
		public void SetDataIntegerSegment( int segmentSize ) { DataFunction = MFDataFunction.MFDataFunctionIntegerSegment; Parameter = segmentSize; }
		public void SetDataLeftChars( int chars ) { DataFunction = MFDataFunction.MFDataFunctionLeftChars; Parameter = chars; }
	}

	public partial class DataFunctionCallClass : DataFunctionCall { }

	public partial class PropertyDefOrObjectType
	{
		public bool PropertyDef { get; set; }
		public int ID { get; set; }
	}

	public partial class PropertyDefOrObjectTypeClass : PropertyDefOrObjectType { }

	public partial class PropertyDefOrObjectTypes : ApiCollection<PropertyDefOrObjectType> { }

	public partial class PropertyDefOrObjectTypesClass : PropertyDefOrObjectTypes { }

	/// <summary>The left side of a search condition: what of an object is compared.</summary>
	public partial class Expression
	{
		public MFExpressionType Type { get; private set; } = MFExpressionType.MFExpressionTypeUninitialized;
		public PropertyDefOrObjectTypes IndirectionLevels { get; set; } = new PropertyDefOrObjectTypes();

		public MFFullTextSearchFlags DataAnyFieldFTSFlags { get; private set; }
		public MFFileValueType DataFileValueType { get; private set; }
		public int DataObjectIDSegmentSegmentSize { get; private set; }
		public MFPermissionsExpressionType DataPermissionsType { get; private set; }
		/// <summary>Setting the property definition makes this a property value expression, as in the server's API.</summary>
		public int DataPropertyValuePropertyDef
		{
			get { return dataPropertyValuePropertyDef; }
			set { dataPropertyValuePropertyDef = value; Type = MFExpressionType.MFExpressionTypePropertyValue; }
		}
		private int dataPropertyValuePropertyDef;
		public MFParentChildBehavior DataPropertyValueParentChildBehavior { get; private set; }
		public MFDataFunction DataPropertyValueDataFunction { get; set; }
		public MFStatusType DataStatusValueType { get; private set; }
		public MFDataFunction DataStatusValueDataFunction { get; private set; }
		public MFDataType DataTypedValueDatatype { get; private set; }
		public int DataTypedValueValueList { get; private set; }
		public MFParentChildBehavior DataTypedValueParentChildBehavior { get; private set; }
		public MFDataFunction DataTypedValueDataFunction { get; private set; }

		public void SetAnyFieldExpression( MFFullTextSearchFlags flags ) { Type = MFExpressionType.MFExpressionTypeAnyField; DataAnyFieldFTSFlags = flags; }

		public void SetFileValueExpression( MFFileValueType fileValueType ) { Type = MFExpressionType.MFExpressionTypeFileValue; DataFileValueType = fileValueType; }

		public void SetObjectIDSegmentExpression( int segmentSize ) { Type = MFExpressionType.MFExpressionTypeObjectIDSegment; DataObjectIDSegmentSegmentSize = segmentSize; }

		public void SetPermissionExpression( MFPermissionsExpressionType permissionsType ) { Type = MFExpressionType.MFExpressionTypePermissions; DataPermissionsType = permissionsType; }

		public void SetPropertyValueExpression( int propertyDef, MFParentChildBehavior parentChildBehavior, DataFunctionCall dataFunctionCall = null )
		{
			Type = MFExpressionType.MFExpressionTypePropertyValue;
			DataPropertyValuePropertyDef = propertyDef;
			DataPropertyValueParentChildBehavior = parentChildBehavior;
			DataPropertyValueDataFunction = dataFunctionCall?.DataFunction ?? MFDataFunction.MFDataFunctionNoOp;
		}

		public void SetStatusValueExpression( MFStatusType statusType, DataFunctionCall dataFunctionCall = null )
		{
			Type = MFExpressionType.MFExpressionTypeStatusValue;
			DataStatusValueType = statusType;
			DataStatusValueDataFunction = dataFunctionCall?.DataFunction ?? MFDataFunction.MFDataFunctionNoOp;
		}

		public void SetTypedValueExpression( MFDataType dataType, int valueList, MFParentChildBehavior parentChildBehavior, DataFunctionCall dataFunctionCall = null )
		{
			Type = MFExpressionType.MFExpressionTypeTypedValue;
			DataTypedValueDatatype = dataType;
			DataTypedValueValueList = valueList;
			DataTypedValueParentChildBehavior = parentChildBehavior;
			DataTypedValueDataFunction = dataFunctionCall?.DataFunction ?? MFDataFunction.MFDataFunctionNoOp;
		}
	}

	public partial class ExpressionClass : Expression { }

	public partial class SearchCondition
	{
		public Expression Expression { get; set; } = new Expression();
		public MFConditionType ConditionType { get; set; } = MFConditionType.MFConditionTypeEqual;
		public TypedValue TypedValue { get; set; } = new TypedValue();

		public void Set( Expression expression, MFConditionType conditionType, TypedValue typedValue )
		{
			Expression = expression;
			ConditionType = conditionType;
			TypedValue = typedValue;
		}

		/// <summary>
		/// The clone shares this condition's Expression instance and copies only the typed value,
		/// so changing the clone's expression also changes the source. The server's Clone gives an
		/// independent copy of the whole condition.
		/// </summary>
		public SearchCondition Clone() => new SearchCondition { Expression = Expression, ConditionType = ConditionType, TypedValue = TypedValue.Clone() };
	}

	public partial class SearchConditionClass : SearchCondition { }

	public partial class SearchConditions : ApiCollection<SearchCondition>
	{
		public SearchConditions Clone()
		{
			var c = new SearchConditions();
			foreach( var sc in items )
				c.Add( -1, sc.Clone() );
			return c;
		}
	}

	public partial class SearchConditionsClass : SearchConditions { }

	public partial class PropertyValue : IPropertyValue
	{
		public int PropertyDef { get; set; }
		public TypedValue Value { get; set; } = new TypedValue();

		public PropertyValue Clone() => new PropertyValue { PropertyDef = PropertyDef, Value = Value.Clone() };

		public string GetValueAsLocalizedText() => Value.GetValueAsLocalizedText();
	}

	public partial class PropertyValueClass : PropertyValue { }

	public partial class PropertyValues : ApiCollection<PropertyValue>
	{
		/// <summary>The 1-based index of the value of the property definition, or -1.</summary>
		public int IndexOf( int propertyDef )
		{
			var i = items.FindIndex( p => p.PropertyDef == propertyDef );
			return i < 0 ? -1 : i + 1;
		}

		public PropertyValue SearchForProperty( int propertyDef )
		{
			var i = IndexOf( propertyDef );
			if( i < 0 )
				throw new System.Runtime.InteropServices.COMException( "Not found." );
			return this[ i ];
		}

		public PropertyValue SearchForPropertyEx( int propertyDef, bool onlyValidItems ) => items.FirstOrDefault( p => p.PropertyDef == propertyDef );

		public PropertyValues Clone()
		{
			var c = new PropertyValues();
			foreach( var p in items )
				c.Add( -1, p.Clone() );
			return c;
		}
	}

	public partial class PropertyValuesClass : PropertyValues { }
}

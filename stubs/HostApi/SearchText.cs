// Stands in for the document server's text form of search conditions (namespace MFilesAPI):
// GetAsExportedSearchString / AppendFromExportedSearchString. One condition a line; each line
// starts with the typed value's data type signature ("1" and a letter) and its value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MFilesAPI
{
	public partial class SearchConditions
	{
		// Signature letters by data type; Integer64 is "1C" and FILETIME "1G".
		private static readonly Dictionary<MFDataType, char> signatures = new Dictionary<MFDataType, char>
		{
			{ MFDataType.MFDatatypeText, 'A' }, { MFDataType.MFDatatypeInteger, 'B' }, { MFDataType.MFDatatypeInteger64, 'C' },
			{ MFDataType.MFDatatypeFloating, 'D' }, { MFDataType.MFDatatypeDate, 'E' }, { MFDataType.MFDatatypeTime, 'F' },
			{ MFDataType.MFDatatypeFILETIME, 'G' }, { MFDataType.MFDatatypeTimestamp, 'H' }, { MFDataType.MFDatatypeBoolean, 'I' },
			{ MFDataType.MFDatatypeLookup, 'J' }, { MFDataType.MFDatatypeMultiSelectLookup, 'K' }, { MFDataType.MFDatatypeMultiLineText, 'L' },
			{ MFDataType.MFDatatypeACL, 'M' }, { MFDataType.MFDatatypeUninitialized, 'N' }
		};

		public string GetAsExportedSearchString( MFSearchFlags searchFlags )
		{
			var lines = new List<string>();
			foreach( var c in items )
			{
				var tv = c.TypedValue ?? new TypedValue();
				string value;
				if( tv.DataType == MFDataType.MFDatatypeLookup || tv.DataType == MFDataType.MFDatatypeMultiSelectLookup )
					value = string.Join( ",", tv.GetValueAsLookups().Select( l => l.Item.ToString( CultureInfo.InvariantCulture ) ) );
				else if( tv.Value is DateTime d )
					value = d.ToString( "o", CultureInfo.InvariantCulture );
				else
					value = Convert.ToString( tv.Value, CultureInfo.InvariantCulture ) ?? "";
				var e = c.Expression ?? new Expression();
				var parts = new object[] {
					"1" + signatures[ tv.DataType ] + ( tv.IsNULL() ? "~" : Uri.EscapeDataString( value ) ),
					(int)c.ConditionType, (int)e.Type,
					(int)e.DataAnyFieldFTSFlags, (int)e.DataFileValueType, e.DataObjectIDSegmentSegmentSize, (int)e.DataPermissionsType,
					e.DataPropertyValuePropertyDef, (int)e.DataPropertyValueParentChildBehavior, (int)e.DataPropertyValueDataFunction,
					(int)e.DataStatusValueType, (int)e.DataStatusValueDataFunction,
					(int)e.DataTypedValueDatatype, e.DataTypedValueValueList, (int)e.DataTypedValueParentChildBehavior, (int)e.DataTypedValueDataFunction,
					string.Join( ",", e.IndirectionLevels.Select( l => ( l.PropertyDef ? "P" : "O" ) + l.ID.ToString( CultureInfo.InvariantCulture ) ) ) };
				lines.Add( string.Join( ";", parts.Select( p => Convert.ToString( p, CultureInfo.InvariantCulture ) ) ) );
			}
			return string.Join( "\n", lines );
		}

		public void AppendFromExportedSearchString( string searchString )
		{
			foreach( var line in ( searchString ?? "" ).Split( new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries ) )
			{
				var p = line.Split( ';' );
				if( p.Length < 17 || p[ 0 ].Length < 2 || p[ 0 ][ 0 ] != '1' )
					throw new System.Runtime.InteropServices.COMException( "Invalid search string." );
				int I( int i ) => int.Parse( p[ i ], CultureInfo.InvariantCulture );
				var dataType = signatures.First( kv => kv.Value == p[ 0 ][ 1 ] ).Key;
				var text = p[ 0 ].Substring( 2 );
				var tv = new TypedValueClass();
				if( text == "~" )
					tv.SetValueToNULL( dataType );
				else
				{
					text = Uri.UnescapeDataString( text );
					switch( dataType )
					{
						case MFDataType.MFDatatypeLookup:
						case MFDataType.MFDatatypeMultiSelectLookup:
							tv.SetValue( dataType, text.Split( ',' ).Select( x => int.Parse( x, CultureInfo.InvariantCulture ) ).ToArray() );
							break;
						case MFDataType.MFDatatypeFILETIME:
							tv.SetValue( dataType, long.Parse( text, CultureInfo.InvariantCulture ) );
							break;
						case MFDataType.MFDatatypeDate:
						case MFDataType.MFDatatypeTime:
						case MFDataType.MFDatatypeTimestamp:
							tv.SetValue( dataType, DateTime.Parse( text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind ) );
							break;
						default:
							tv.SetValue( dataType, text );
							break;
					}
				}
				var e = new Expression();
				switch( (MFExpressionType)I( 2 ) )
				{
					case MFExpressionType.MFExpressionTypeAnyField: e.SetAnyFieldExpression( (MFFullTextSearchFlags)I( 3 ) ); break;
					case MFExpressionType.MFExpressionTypeFileValue: e.SetFileValueExpression( (MFFileValueType)I( 4 ) ); break;
					case MFExpressionType.MFExpressionTypeObjectIDSegment: e.SetObjectIDSegmentExpression( I( 5 ) ); break;
					case MFExpressionType.MFExpressionTypePermissions: e.SetPermissionExpression( (MFPermissionsExpressionType)I( 6 ) ); break;
					case MFExpressionType.MFExpressionTypePropertyValue:
						e.SetPropertyValueExpression( I( 7 ), (MFParentChildBehavior)I( 8 ), Function( (MFDataFunction)I( 9 ) ) ); break;
					case MFExpressionType.MFExpressionTypeStatusValue:
						e.SetStatusValueExpression( (MFStatusType)I( 10 ), Function( (MFDataFunction)I( 11 ) ) ); break;
					case MFExpressionType.MFExpressionTypeTypedValue:
						e.SetTypedValueExpression( (MFDataType)I( 12 ), I( 13 ), (MFParentChildBehavior)I( 14 ), Function( (MFDataFunction)I( 15 ) ) ); break;
				}
				foreach( var level in p[ 16 ].Split( new[] { ',' }, StringSplitOptions.RemoveEmptyEntries ) )
					e.IndirectionLevels.Add( -1, new PropertyDefOrObjectType { PropertyDef = level[ 0 ] == 'P', ID = int.Parse( level.Substring( 1 ), CultureInfo.InvariantCulture ) } );
				this.Add( -1, new SearchCondition { Expression = e, ConditionType = (MFConditionType)I( 1 ), TypedValue = tv } );
			}
		}

		private static DataFunctionCall Function( MFDataFunction function )
		{
			var call = new DataFunctionCall();
			switch( function )
			{
				case MFDataFunction.MFDataFunctionDate: call.SetDataDate(); break;
				case MFDataFunction.MFDataFunctionDaysFrom: call.SetDataDaysFrom(); break;
				case MFDataFunction.MFDataFunctionDaysTo: call.SetDataDaysTo(); break;
				case MFDataFunction.MFDataFunctionMonth: call.SetDataMonth(); break;
				case MFDataFunction.MFDataFunctionYear: call.SetDataYear(); break;
				case MFDataFunction.MFDataFunctionYearAndMonth: call.SetDataYearAndMonth(); break;
				// The text keeps no data function parameters, so these calls come back with the
				// fixed values 1, 1000 and 1, whatever was exported. The server's import gives
				// back the condition as it was exported.
				case MFDataFunction.MFDataFunctionInitialCharGroup: call.SetDataInitialCharGroup( 1 ); break;
				case MFDataFunction.MFDataFunctionIntegerSegment: call.SetDataIntegerSegment( 1000 ); break;
				case MFDataFunction.MFDataFunctionLeftChars: call.SetDataLeftChars( 1 ); break;
			}
			return call;
		}
	}
}

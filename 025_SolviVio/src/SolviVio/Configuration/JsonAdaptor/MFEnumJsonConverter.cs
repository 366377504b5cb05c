/*
 * Translates selected M-Files API enum values to and from short camel-case JSON strings for
 * Newtonsoft.Json. A static table maps the values of each supported enum type to names. The first
 * constructor call builds the reverse name-to-value table from it under a lock. Both tables are
 * shared by every instance and by the static lookup helpers. WriteJson uses the forward table, and
 * ReadJson accepts a short name, a number, or null for a nullable target, rethrowing read failures
 * with messages from the text resources.
 */
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SolviVio.Configuration.JsonAdaptor
{
	/// <summary>
	/// JSON converter for converting MFilesAPI enum values using
	/// short names instead of "fully qualified" enum names.
	/// </summary>
	public class MFEnumJsonConverter : JsonConverter
	{
		public MFEnumJsonConverter()
		{
			// The outer check skips the lock once the reverse table has been built.
			if(!initialized)
			{
				lock(valuesByTypeAndName)
				{
					// Checked again under the lock so that a thread that waited while another ran
					// Inititalize does not build the table a second time.
					if(!initialized)
					{
						Inititalize();
					}
				}
			}
		}

		/// <summary>
		/// True only for the exact enum types keyed in namesByTypeAndValue; a nullable form such as
		/// MFDataType? is not a key, and neither is any other enum.
		/// </summary>
		public override bool CanConvert(Type objectType)
		{
			return namesByTypeAndValue.ContainsKey(objectType);
		}

		public override void WriteJson(
			JsonWriter writer,
			object value,
			JsonSerializer serializer)
		{
			// A null value gets JSON null without any table lookup.
			if(value == null)
			{
				writer.WriteNull();
				return;
			}

			Enum enumValue = (Enum)value;
			// The runtime type of the boxed value picks the table, and an enum type missing from
			// namesByTypeAndValue makes the indexer below throw KeyNotFoundException.
			Type enumType = enumValue.GetType();
			// A value that has no entry in the table, such as a combination of flags, is written
			// as its number, which ReadJson accepts.
			Dictionary<Enum, string> names = namesByTypeAndValue[enumType];
			// Keys are boxed enums, and Enum equality compares both type and number, so a boxed
			// MFDataType.MFDatatypeText finds "text".
			if(names.ContainsKey(enumValue))
				writer.WriteValue(names[enumValue]);
			else
				writer.WriteValue(Convert.ToInt64(enumValue));
		}

		public override object ReadJson(
			JsonReader reader,
			Type objectType,
			object existingValue,
			JsonSerializer serializer)
		{
			// GetUnderlyingType returns null for a non-nullable type, so MFDataType? and
			// MFDataType both give enumType MFDataType, while underlying stays null only for the
			// plain form.
			Type underlying = Nullable.GetUnderlyingType(objectType);
			Type enumType = underlying != null ? underlying : objectType;

			if(reader.TokenType == JsonToken.Null)
			{
				// A JSON null is returned as null for a nullable enum target and rejected for a
				// plain enum target.
				if(underlying == null)
				{
					throw new Exception(string.Format(Resources.TextResources.CannotConvertNull, objectType.Name));
				}
				return null;
			}

			try
			{
				if(reader.TokenType == JsonToken.String)
				{
					string shortName = reader.Value.ToString();
					// Names are looked up per enum type, so "date" resolves to MFDatatypeDate for
					// MFDataType and to MFDataFunctionDate for MFDataFunction. The default string
					// comparer is case-sensitive, so "Text" is not found and its
					// KeyNotFoundException is rewrapped below.
					return valuesByTypeAndName[enumType][shortName];
				}
				else if(reader.TokenType == JsonToken.Integer)
				{
					// Interpret as an enum number
					object numValue = reader.Value;
					// Enum.ToObject does not check that the number is a defined member. For
					// example, 99 for MFDataType yields an unnamed value, which WriteJson later
					// writes back as 99; flag combinations of MFFullTextSearchFlags round-trip the
					// same way.
					return Enum.ToObject(enumType, numValue);
				}
			}
			catch(Exception ex)
			{
				// Any failure above, such as an unknown short name or an enum type with no reverse
				// table, becomes one exception. Its message carries the raw JSON value, the type
				// name and the original message, but the original exception object is not
				// attached.
				throw new Exception(string.Format(
					Resources.TextResources.ErrorConvertingValue,
					reader.Value,
					enumType.Name,
					ex.Message));
			}

			// The token type was not a string or an integer,
			// so we can't handle the value
			throw new Exception(string.Format(Resources.TextResources.UnexpectedEnumValueJson, reader.TokenType));
		}

		/// <summary>
		/// Initializes a static instance holding the MFiles API enumeration values
		/// grouped by enum type and short name.
		/// </summary>
		private static void Inititalize()
		{
			// Initialize an instance with the defined MFiles API enum valus grouped by enum type and short name.
			foreach(Type enumType in namesByTypeAndValue.Keys)
			{
				// Builds the name-to-value map for one type by inverting its value-to-name map.
				// Dictionary.Add throws ArgumentException if two values of a type share a short
				// name, so names must be unique within a type; repeating a name across types, like
				// "none" or "acl", is fine.
				Dictionary<string, Enum> nameValues = new Dictionary<string, Enum>();
				foreach(Enum mfEnumValue in namesByTypeAndValue[enumType].Keys)
				{
					nameValues.Add(namesByTypeAndValue[enumType][mfEnumValue], mfEnumValue);
				}
				valuesByTypeAndName[enumType] = nameValues;
			}
		
			// Set flag indicating the instance has been initialized.
			initialized = true;
		}

		/// <summary>
		/// Reads the static table directly, so it works before any instance exists. An unlisted
		/// type, or a value with no name such as a flag combination, throws KeyNotFoundException.
		/// </summary>
		public static string GetEnumName(Type enumType, Enum value)
		{
			return namesByTypeAndValue[enumType][value];
		}

		/// <summary>
		/// Reads the reverse table, which only the constructor fills. Before any
		/// MFEnumJsonConverter has been created the type key is absent and KeyNotFoundException is
		/// thrown; unknown names throw the same way, without the wrapping ReadJson adds.
		/// </summary>
		public static Enum GetEnumValue(Type enumType, string shortName)
		{
			return valuesByTypeAndName[enumType][shortName];
		}

		/// <summary>
		/// This table is the single source for both directions: adding an enum type here makes
		/// CanConvert accept it and Inititalize build its reverse map. Each value may appear once
		/// per type, because a repeated key makes this static initializer throw and the whole class
		/// unusable.
		/// </summary>
		private static readonly Dictionary<Type, Dictionary<Enum, string>> namesByTypeAndValue = new Dictionary<Type, Dictionary<Enum, string>>()
		{
			// MFDataType
			{ typeof(MFDataType), new Dictionary<Enum, string>()
			{
				{ MFDataType.MFDatatypeUninitialized,		"uninitialized"},
				{ MFDataType.MFDatatypeText,				"text"},
				{ MFDataType.MFDatatypeInteger,				"integer"},
				{ MFDataType.MFDatatypeFloating,			"float"},
				{ MFDataType.MFDatatypeDate,				"date"},
				{ MFDataType.MFDatatypeTime,				"time"},
				{ MFDataType.MFDatatypeTimestamp,			"timestamp"},
				{ MFDataType.MFDatatypeBoolean,				"boolean"},
				{ MFDataType.MFDatatypeLookup,				"lookup"},
				{ MFDataType.MFDatatypeMultiSelectLookup,	"multiSelectLookup"},
				{ MFDataType.MFDatatypeInteger64,			"integer64"},
				{ MFDataType.MFDatatypeFILETIME,			"fileTime"},
				{ MFDataType.MFDatatypeMultiLineText,		"multiLineText"},
				{ MFDataType.MFDatatypeACL,					"acl"},
			}},

			// MFConditionType
			{ typeof(MFConditionType), new Dictionary<Enum, string>()
			{
				{ MFConditionType.MFConditionTypeEqual,						"equal"},
				{ MFConditionType.MFConditionTypeNotEqual,					"notEqual"},
				{ MFConditionType.MFConditionTypeGreaterThan,				"greaterThan"},
				{ MFConditionType.MFConditionTypeLessThan,					"lessThan"},
				{ MFConditionType.MFConditionTypeGreaterThanOrEqual,		"greaterThanOrEqual"},
				{ MFConditionType.MFConditionTypeLessThanOrEqual,			"lessThanOrEqual"},
				{ MFConditionType.MFConditionTypeContains,					"contains"},
				{ MFConditionType.MFConditionTypeDoesNotContain,			"doesNotContain"},
				{ MFConditionType.MFConditionTypeStartsWith,				"startsWith"},
				{ MFConditionType.MFConditionTypeDoesNotStartWith,			"doesNotStartWith"},
				{ MFConditionType.MFConditionTypeMatchesWildcardPattern,	"matchesWildcardPattern"},
				{ MFConditionType.MFConditionTypeDoesNotMatchWildcardPattern,	"doesNotMatchWildcardPattern"},
				{ MFConditionType.MFConditionTypeIsMissing,				"isMissing"},
				{ MFConditionType.MFConditionTypeIsNotMissing,			"isNotMissing"},
				{ MFConditionType.MFConditionTypeStartsWithAtWordBoundary, "startsWithAtWordBoundary"},
				{ MFConditionType.MFConditionTypeContainsAnyBitwise,		"containsAnyBitwise"},
				{ MFConditionType.MFConditionTypeDoesNotContainAnyBitwise,	"doesNotContainAnyBitwise"},
			}},

			// MFExpressionType
			{ typeof(MFExpressionType), new Dictionary<Enum, string>()
			{
				{ MFExpressionType.MFExpressionTypeUninitialized,				"uninitialized"},
				{ MFExpressionType.MFExpressionTypePropertyValue,				"propertyValue"},
				{ MFExpressionType.MFExpressionTypeObjectIDSegment,				"objectIDSegment"},
				{ MFExpressionType.MFExpressionTypeStatusValue,					"statusValue"},
				{ MFExpressionType.MFExpressionTypeFileValue,					"fileValue"},
				{ MFExpressionType.MFExpressionTypeTypedValue,					"typedValue"},
				{ MFExpressionType.MFExpressionTypeAnyField,					"anyField"},
				{ MFExpressionType.MFExpressionTypePermissions,					"permissions"},
			}},

			// MFStatusType
			{ typeof(MFStatusType), new Dictionary<Enum, string>()
			{
				{ MFStatusType.MFStatusTypeCheckedOut,				"checkedOut"},
				{ MFStatusType.MFStatusTypeCheckedOutTo,				"checkedOutTo"},
				{ MFStatusType.MFStatusTypeCheckedOutAt,				"checkedOutAt"},
				{ MFStatusType.MFStatusTypeObjectID,				"objectID"},
				{ MFStatusType.MFStatusTypeObjectVersionID,				"objectVersionID"},
				{ MFStatusType.MFStatusTypeDeleted,					"deleted"},
				{ MFStatusType.MFStatusTypeObjectTypeID,				"objectTypeID"},
				{ MFStatusType.MFStatusTypeIsLatestCheckedInVersion,		"isLatestCheckedInVersion"},
				{ MFStatusType.MFStatusTypeExtID,					"extID"},
				{ MFStatusType.MFStatusTypeLatestOrSpecific,			"latestOrSpecific"},
				{ MFStatusType.MFStatusTypeObjectTypeAndID,				"objectTypeAndID"},
				{ MFStatusType.MFStatusTypeObjectFlags,				"objectFlags"},
				{ MFStatusType.MFStatusTypeOriginalVaultGUID,			"originalVaultGUID"},
				{ MFStatusType.MFStatusTypeOriginalObjectType,			"originalObjectType"},
				{ MFStatusType.MFStatusTypeOriginalObjectID,			"originalObjectID"},
				{ MFStatusType.MFStatusTypeOriginalObjectIDSegment,		"originalObjectIDSegment"},
			}},

			// MFDataFunction
			{ typeof(MFDataFunction), new Dictionary<Enum, string>()
			{
				{ MFDataFunction.MFDataFunctionNoOp,				"noOp"},
				{ MFDataFunction.MFDataFunctionYear,				"year"},
				{ MFDataFunction.MFDataFunctionMonth,				"month"},
				{ MFDataFunction.MFDataFunctionYearAndMonth,		"yearAndMonth"},
				{ MFDataFunction.MFDataFunctionDate,				"date"},
				{ MFDataFunction.MFDataFunctionDaysFrom,			"daysFrom"},
				{ MFDataFunction.MFDataFunctionDaysTo,				"daysTo"},
				{ MFDataFunction.MFDataFunctionIntegerSegment,		"integerSegment"},
				{ MFDataFunction.MFDataFunctionLeftChars,			"leftChars"},
				{ MFDataFunction.MFDataFunctionInitialCharGroup,	"initialCharGroup"},
			}},

			// MFParentChildBehavior
			{ typeof(MFParentChildBehavior), new Dictionary<Enum, string>()
			{
				{ MFParentChildBehavior.MFParentChildBehaviorNone,		"none"},
				{ MFParentChildBehavior.MFParentChildBehaviorIncludeChildValues,		"includeChildValues"},
				{ MFParentChildBehavior.MFParentChildBehaviorIncludeParentValues,		"includeParentValues"},
			}},

			// MFFileValueType
			{ typeof(MFFileValueType), new Dictionary<Enum, string>()
			{
				{ MFFileValueType.MFFileValueTypeHasFiles,			"hasFiles"},
				{ MFFileValueType.MFFileValueTypeFileName,			"fileName"},
				{ MFFileValueType.MFFileValueTypeFileSize,			"fileSize"},
				{ MFFileValueType.MFFileValueTypeFileID,			"fileID"},
				{ MFFileValueType.MFFileValueTypeCreationTime,		"creationTime"},
				{ MFFileValueType.MFFileValueTypeChangeTime,		"changeTime"},
				{ MFFileValueType.MFFileValueTypeLinkedToExtLoc,	"linkedToExtLoc"},
				{ MFFileValueType.MFFileValueTypeLinkedToExtLocID,	"linkedToExtLocID"},
				{ MFFileValueType.MFFileValueTypeDuplicatesOnly,	"duplicatesOnly"},
			}},

			// MFFullTextSearchFlags
			{ typeof(MFFullTextSearchFlags), new Dictionary<Enum, string>()
			{
				{ MFFullTextSearchFlags.MFFullTextSearchFlagsNone,			"none"},
				{ MFFullTextSearchFlags.MFFullTextSearchFlagsStemming, "stemming" },
				{ MFFullTextSearchFlags.MFFullTextSearchFlagsTypeAllWords,  "allWords" },
				{ MFFullTextSearchFlags.MFFullTextSearchFlagsTypeAnyWords,  "anyWords" },
				{ MFFullTextSearchFlags.MFFullTextSearchFlagsLookInMetaData,  "lookInMetaData" },
				{ MFFullTextSearchFlags.MFFullTextSearchFlagsLookInFileData,  "lookInFileData" },

			}},

			// MFPermissionsExpressionType
			{ typeof(MFPermissionsExpressionType), new Dictionary<Enum, string>()
			{
				{ MFPermissionsExpressionType.MFPermissionsExpressionTypeACL,							"acl"},
				{ MFPermissionsExpressionType.MFPermissionsExpressionTypeVisibleTo,						"visibleTo"},
				{ MFPermissionsExpressionType.MFPermissionsExpressionTypeEditableBy,					"editableBy"},
				{ MFPermissionsExpressionType.MFPermissionsExpressionTypePermissionsChangeableBy,		"permissionsChangeableBy"},
				{ MFPermissionsExpressionType.MFPermissionsExpressionTypeFullControlBy,				"fullControlBy"},
				{ MFPermissionsExpressionType.MFPermissionsExpressionTypeDeletableBy,					"deletableBy"},
				{ MFPermissionsExpressionType.MFPermissionsExpressionTypeObjectsAttachableToThisItemBy,	"objectsAttachableToThisItemBy"},
			}}
		};

		/// <summary>
		/// The reverse map is filled by Inititalize and also serves as the lock object for that
		/// one-time setup.
		/// </summary>
		private static readonly Dictionary<Type, Dictionary<string, Enum>> valuesByTypeAndName = new Dictionary<Type, Dictionary<string, Enum>>();
		/// <summary>
		/// Set only at the end of Inititalize, after every type's reverse map has been stored.
		/// </summary>
		private static bool initialized = false;
	}
}

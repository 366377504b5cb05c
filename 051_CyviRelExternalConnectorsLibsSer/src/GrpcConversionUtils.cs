/*
 * Converts M-Files object versions and property values into the gRPC message types.
 * CreateVaultObject is the entry point: it pairs CreateObjVer with CreatePropertyValues.
 * CreatePropertyValues passes each property to GetValue, which fills one member of a
 * TypedValueUnion according to the data type and then sets the message's Type through
 * MapPropertyDataType. Lookup and multi-select lookup values are read from the typed value and
 * built through ConvertLookup. Every member is static and there are no fields, so calls need no
 * particular order.
 */
using Google.Protobuf.WellKnownTypes;
using CyviRel.Grpc;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectors.Libs.ServerBackendsUtils
{
    public sealed class GrpcConversionUtils
    {
        #region Document Utils

        /// <summary>
        /// The switch translates each listed M-Files data type into its gRPC Datatype counterpart.
        /// Any type without a case falls to the default branch and comes back as Text, so this
        /// method never returns null.
        /// </summary>
        public static Datatype MapPropertyDataType(MFilesAPI.MFDataType mfDataType)
        {
            switch (mfDataType)
            {
                case MFilesAPI.MFDataType.MFDatatypeText:
                    return Datatype.Text;
                case MFilesAPI.MFDataType.MFDatatypeInteger:
                    return Datatype.Integer;
                case MFilesAPI.MFDataType.MFDatatypeFloating:
                    return Datatype.RealNumber;
                case MFilesAPI.MFDataType.MFDatatypeDate:
                    return Datatype.Date;
                case MFilesAPI.MFDataType.MFDatatypeTime:
                    return Datatype.Time;
                case MFilesAPI.MFDataType.MFDatatypeTimestamp:
                    return Datatype.Timestamp;
                case MFilesAPI.MFDataType.MFDatatypeBoolean:
                    return Datatype.Boolean;
                case MFilesAPI.MFDataType.MFDatatypeLookup:
                    return Datatype.Lookup;
                case MFilesAPI.MFDataType.MFDatatypeMultiSelectLookup:
                    return Datatype.MultiSelectLookup;
                // Integer64 keeps its own gRPC type here, whereas the backend model mapping in
                // TypeConversionUtils folds it into Integer.
                case MFilesAPI.MFDataType.MFDatatypeInteger64:
                    return Datatype.Integer64;
                // Because of the .proto-file rules we need to omit one index here.
                // Index 12 is reserved for the "FILETIME" type, but the parameter "mfDataType"
                // doesn't have that type nor corresponding index.
                case MFilesAPI.MFDataType.MFDatatypeMultiLineText:
                    return Datatype.MultiLineText;
                default:
                    return Datatype.Text;
            }
        }

        /// <summary>
        /// A null source yields an ObjVer message that holds only default field values, not a null
        /// reference.
        /// </summary>
        public static ObjVer CreateObjVer(MFilesAPI.ObjVer? source)
        {
            if (source == null)
            {
                return new ObjVer();
            }

            // The external repository name and object ID are coalesced to empty strings because
            // Google.Protobuf string properties throw on null.
            return new ObjVer
            {
                ObjId = new ObjID
                {
                    Type = source.Type,
                    ItemId = new ItemID
                    {
                        InternalId = source.ID,
                        ExternalRepositoryId = new ExternalRepositoryID
                        {
                            Connection = source.ExternalRepositoryName ?? string.Empty,
                            Item = source.ExternalRepositoryObjectID ?? string.Empty,
                        },
                    },
                },
                Version = new ObjVerVersion
                {
                    InternalVersion = source.Version,
                },
            };
        }

        /// <summary>
        /// Output order follows the source collection, and each entry pairs the PropertyDef id with
        /// the value converted by GetValue.
        /// </summary>
        public static List<PropertyValue> CreatePropertyValues(MFilesAPI.PropertyValues source)
        {
            var sourcePropertyValues = new List<PropertyValue>();

            foreach (MFilesAPI.PropertyValue propertyValue in source)
            {
                Datatype? datatype = MapPropertyDataType(propertyValue.TypedValue.DataType);
                if (datatype == null)
                {
                    continue;
                }

                // When GetValue has no case for the type, this entry is still added, but its Value
                // is null.
                var pValue = new PropertyValue
                {
                    PropertyDef = propertyValue.PropertyDef,
                    Value = GetValue(propertyValue.TypedValue.DataType, propertyValue.TypedValue),
                };

                sourcePropertyValues.Add(pValue);
            }

            return sourcePropertyValues;
        }

        /// <summary>
        /// Each case reads the raw Value object and treats System.DBNull as an empty property: text
        /// becomes an empty string, numbers become zero and booleans become false. Date, time and
        /// timestamp values instead become a TypedValue with no Data. Unsupported types return null
        /// before Type is set.
        /// </summary>
        public static TypedValue? GetValue(MFilesAPI.MFDataType type, MFilesAPI.TypedValue typedValue)
        {
            TypedValue tValue;

            object value = typedValue.Value;

            switch (type)
            {
                case MFilesAPI.MFDataType.MFDatatypeText:
                    tValue = new TypedValue()
                    {
                        Data = new TypedValueUnion()
                        {
                            Text = value is System.DBNull ? string.Empty : value.ToString(),
                        },
                    };
                    break;
                case MFilesAPI.MFDataType.MFDatatypeInteger:
                    // Unboxing with (int) needs the boxed value to be exactly an Int32; any other
                    // boxed type throws InvalidCastException.
                    tValue = new TypedValue()
                    {
                        Data = new TypedValueUnion()
                        {
                            Integer = value is System.DBNull ? 0 : (int)value,
                        },
                    };
                    break;
                case MFilesAPI.MFDataType.MFDatatypeFloating:
                    tValue = new TypedValue()
                    {
                        Data = new TypedValueUnion()
                        {
                            RealNumber = value is System.DBNull ? 0.0 : (double)value,
                        },
                    };
                    break;
                case MFilesAPI.MFDataType.MFDatatypeDate:
                    // SpecifyKind only relabels the DateTime as UTC and leaves the clock value
                    // unchanged. This is needed because Timestamp.FromDateTime throws for values
                    // whose kind is not UTC.
                    tValue = value is System.DBNull ? new TypedValue() : new TypedValue()
                    {
                        Data = new TypedValueUnion()
                        {
                            Date = Timestamp.FromDateTime(System.DateTime.SpecifyKind((System.DateTime)value, System.DateTimeKind.Utc)),
                        },
                    };
                    break;
                case MFilesAPI.MFDataType.MFDatatypeTime:
                    // The same empty-value and UTC relabelling rules as the Date case apply; the
                    // result goes into the Time member.
                    tValue = value is System.DBNull ? new TypedValue() : new TypedValue()
                    {
                        Data = new TypedValueUnion()
                        {
                            Time = Timestamp.FromDateTime(System.DateTime.SpecifyKind((System.DateTime)value, System.DateTimeKind.Utc)),
                        },
                    };
                    break;
                case MFilesAPI.MFDataType.MFDatatypeTimestamp:
                    // The same empty-value and UTC relabelling rules as the Date case apply; the
                    // result goes into the Timestamp member.
                    tValue = value is System.DBNull ? new TypedValue() : new TypedValue()
                    {
                        Data = new TypedValueUnion()
                        {
                            Timestamp = Timestamp.FromDateTime(System.DateTime.SpecifyKind((System.DateTime)value, System.DateTimeKind.Utc)),
                        },
                    };
                    break;
                case MFilesAPI.MFDataType.MFDatatypeBoolean:
                    tValue = new TypedValue()
                    {
                        Data = new TypedValueUnion()
                        {
                            Boolean = !(value is System.DBNull) && (bool)value,
                        },
                    };
                    break;
                case MFilesAPI.MFDataType.MFDatatypeLookup:
                    // A lookup is read through the typed value itself rather than through the raw
                    // Value object.
                    tValue = new TypedValue()
                    {
                        Data = new TypedValueUnion()
                        {
                            Lookup = GetLookUp(typedValue),
                        },
                    };
                    break;
                case MFilesAPI.MFDataType.MFDatatypeMultiSelectLookup:
                    tValue = new TypedValue()
                    {
                        Data = new TypedValueUnion()
                        {
                            MultiSelectLookup = GetMultiSelectLookup(typedValue),
                        },
                    };
                    break;
                case MFilesAPI.MFDataType.MFDatatypeInteger64:
                    // The long unboxing needs the boxed value to be exactly an Int64.
                    tValue = new TypedValue()
                    {
                        Data = new TypedValueUnion()
                        {
                            Integer64 = value is System.DBNull ? (long)0 : (long)value,
                        },
                    };
                    break;
                // Type 12 has been reserved for FILETIME, but as FILETIME is not supported by .NET,
                // CyviRel API calls it just text type and processes normally as text type (like case 1).
                case MFilesAPI.MFDataType.MFDatatypeMultiLineText:
                    tValue = new TypedValue()
                    {
                        Data = new TypedValueUnion()
                        {
                            MultiLineText = value is System.DBNull ? string.Empty : value.ToString(),
                        },
                    };
                    break;
                default:
                    // Returning here skips the Type assignment below, so the caller receives null
                    // rather than a half-filled message.
                    return null;
            }

            // Type is derived from the same data type that chose the case above, so Type and the
            // filled Data member agree.
            tValue.Type = MapPropertyDataType(type);
            return tValue;
        }
        /// <summary>
        /// A null lookup gives null. Otherwise Item becomes the internal ID, ObjectType becomes the
        /// type, DisplayValue becomes the name and Deleted becomes IsDeleted. The external
        /// repository ID is never set, so it keeps its protobuf defaults.
        /// </summary>
        private static CyviRel.Grpc.Lookup? ConvertLookup(MFilesAPI.Lookup? lookupObject)
        {
            var source = lookupObject;
            if (source == null)
            {
                return default;
            }

            return new CyviRel.Grpc.Lookup
            {
                ItemInfo = new ItemInfo
                {
                    ObjId = new ObjID
                    {
                        ItemId = new ItemID
                        {
                            InternalId = source.Item,
                        },

                        Type = source.ObjectType,
                    },
                    Name = source.DisplayValue,
                    Options = new ITEMFLAGS
                    {
                        IsDeleted = source.Deleted,
                    },
                },
                Version = new ObjVerVersion
                {
                    InternalVersion = source.VersionEx.Version,
                },
            };
        }

        /// <summary>
        /// A null typed value gives an empty Lookup message. Otherwise the result is whatever
        /// ConvertLookup returns, which is null if GetValueAsLookup yields null.
        /// </summary>
        private static CyviRel.Grpc.Lookup GetLookUp(MFilesAPI.ITypedValue tv)
        {
            if (tv != null)
            {
                return ConvertLookup(tv.GetValueAsLookup());
            }

            return new CyviRel.Grpc.Lookup();
        }

        /// <summary>
        /// The result is an empty MultiSelectLookup when the typed value is null or holds no
        /// lookups. Otherwise the converted lookups keep the source order.
        /// </summary>
        private static MultiSelectLookup GetMultiSelectLookup(MFilesAPI.ITypedValue? tv)
        {
            var multiSelectLookup = new MultiSelectLookup();

            if (tv != null)
            {
                var lookupValues = tv.GetValueAsLookups();

                foreach (MFilesAPI.Lookup l in lookupValues)
                {
                    multiSelectLookup.Values.Add(ConvertLookup(l));
                }
            }

            return multiSelectLookup;
        }
        #endregion Document Utils

        /// <summary>
        /// ObjVer is set in the initializer, and the converted property values are then appended to
        /// the object's PropertyValues collection.
        /// </summary>
        public static CyviRel.ServerBackends.Common.VaultObj CreateVaultObject(MFilesAPI.ObjVer objVer, MFilesAPI.PropertyValues propValues)
        {
            var vaultObject = new CyviRel.ServerBackends.Common.VaultObj
            {
                ObjVer = CreateObjVer(objVer),
            };

            vaultObject.PropertyValues.AddRange(CreatePropertyValues(propValues));

            return vaultObject;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using Proto = global::CyviRel.Grpc;

namespace CyviRel.Aino.Model.Extensions
{
    /// <summary>
    /// Turns the protobuf values and search conditions the client sends in a chat context into
    /// their host API counterparts.
    /// </summary>
    public static class GrpcExtensions
    {
        public static MFDataType ToCyviRelApi(this Proto.Datatype datatype)
        {
            switch (datatype)
            {
                case Proto.Datatype.Text: return MFDataType.MFDatatypeText;
                case Proto.Datatype.Integer: return MFDataType.MFDatatypeInteger;
                case Proto.Datatype.RealNumber: return MFDataType.MFDatatypeFloating;
                case Proto.Datatype.Date: return MFDataType.MFDatatypeDate;
                case Proto.Datatype.Time: return MFDataType.MFDatatypeTime;
                case Proto.Datatype.Timestamp: return MFDataType.MFDatatypeTimestamp;
                case Proto.Datatype.Boolean: return MFDataType.MFDatatypeBoolean;
                case Proto.Datatype.Lookup: return MFDataType.MFDatatypeLookup;
                case Proto.Datatype.MultiSelectLookup: return MFDataType.MFDatatypeMultiSelectLookup;
                case Proto.Datatype.Integer64: return MFDataType.MFDatatypeInteger64;
                case Proto.Datatype.Filetime: return MFDataType.MFDatatypeFILETIME;
                case Proto.Datatype.MultiLineText: return MFDataType.MFDatatypeMultiLineText;
                case Proto.Datatype.Acl: return MFDataType.MFDatatypeACL;
                // Unknown and unset data types become Uninitialized.
                default: return MFDataType.MFDatatypeUninitialized;
            }
        }

        public static TypedValue ToCyviRelApi(this Proto.TypedValue typedValue)
        {
            var result = new TypedValue();
            // A null value gives an uninitialized TypedValue instead of throwing.
            if (typedValue == null)
            {
                return result;
            }

            var data = typedValue.Data;
            object value = null;
            // Missing data or an unset oneof leaves value null, which is set with the mapped type.
            switch (data?.ValueCase ?? Proto.TypedValueUnion.ValueOneofCase.None)
            {
                case Proto.TypedValueUnion.ValueOneofCase.Text: value = data.Text; break;
                case Proto.TypedValueUnion.ValueOneofCase.MultiLineText: value = data.MultiLineText; break;
                case Proto.TypedValueUnion.ValueOneofCase.Integer: value = data.Integer; break;
                case Proto.TypedValueUnion.ValueOneofCase.Integer64: value = data.Integer64; break;
                case Proto.TypedValueUnion.ValueOneofCase.RealNumber: value = data.RealNumber; break;
                case Proto.TypedValueUnion.ValueOneofCase.Boolean: value = data.Boolean; break;
                case Proto.TypedValueUnion.ValueOneofCase.Date: value = data.Date.ToDateTime(); break;
                case Proto.TypedValueUnion.ValueOneofCase.Time: value = data.Time.ToDateTime(); break;
                case Proto.TypedValueUnion.ValueOneofCase.Timestamp: value = data.Timestamp.ToDateTime(); break;
                case Proto.TypedValueUnion.ValueOneofCase.Lookup: value = LookupId(data.Lookup); break;
                // Each item is reduced to its internal id, and a missing part of an item gives 0.
                case Proto.TypedValueUnion.ValueOneofCase.MultiSelectLookup: value = data.MultiSelectLookup.Values.Select(LookupId).ToList(); break;
            }

            result.SetValue(typedValue.Type.ToCyviRelApi(), value);
            return result;
        }

        public static SearchConditions ToCyviRelApi(this IEnumerable<Proto.SearchCondition> conditions)
        {
            var result = new SearchConditions();
            foreach (var condition in conditions ?? Enumerable.Empty<Proto.SearchCondition>())
            {
                var searchCondition = new SearchCondition
                {
                    ConditionType = (MFConditionType)Enum.Parse(typeof(MFConditionType), "MFConditionType" + condition.ConditionType),
                    TypedValue = condition.TypedValue.ToCyviRelApi()
                };
                // A missing expression is read as a default one, so its Type is the proto enum's
                // zero value.
                var expression = condition.Expression ?? new Proto.SearchConditionExpression();
                switch (expression.Type)
                {
                    case Proto.ExpressionType.PropertyValue:
                        searchCondition.Expression.SetPropertyValueExpression(expression.PropertyDef, MFParentChildBehavior.MFParentChildBehaviorNone);
                        break;
                    case Proto.ExpressionType.TypedValue:
                        searchCondition.Expression.SetTypedValueExpression(expression.DataType.ToCyviRelApi(), expression.ValueList, MFParentChildBehavior.MFParentChildBehaviorNone);
                        break;
                    case Proto.ExpressionType.StatusValue:
                        // For status expressions the PropertyDef field holds the status type.
                        searchCondition.Expression.SetStatusValueExpression((MFStatusType)expression.PropertyDef);
                        break;
                    default:
                        // One unsupported expression aborts the whole conversion.
                        throw new NotSupportedException($"Expression type {expression.Type} is not supported.");
                }
                // Index -1 appends the condition at the end.
                result.Add(-1, searchCondition);
            }
            return result;
        }

        private static int LookupId(Proto.Lookup lookup)
        {
            // Any missing part of the lookup gives 0.
            return lookup?.ItemInfo?.ObjId?.ItemId?.InternalId ?? 0;
        }
    }
}

using System;
using CyviRel.Grpc;
namespace CyviRel.ServerBackends.Common.Grpc
{
    using PropertyDataType = CyviRel.ServerBackends.Common.Model.PropertyDataType;

    /// <summary>
    /// Maps the model's property data types to and from the gRPC data types.
    /// </summary>
    public static class GrpcUtil
    {
        /// <summary>
        /// Each model type has one gRPC type, and the overload below is the inverse. A type added
        /// to either enum needs a case in both switches. Unmapped values, including undefined
        /// numeric enum values, throw ArgumentException.
        /// </summary>
        public static Datatype MapPropertyDataType(PropertyDataType propertyDataType)
        {
            switch (propertyDataType)
            {
                case PropertyDataType.Text: return Datatype.Text;
                case PropertyDataType.Integer: return Datatype.Integer;
                // The only pair whose names differ: Floating maps to RealNumber.
                case PropertyDataType.Floating: return Datatype.RealNumber;
                case PropertyDataType.Date: return Datatype.Date;
                case PropertyDataType.Time: return Datatype.Time;
                case PropertyDataType.Timestamp: return Datatype.Timestamp;
                case PropertyDataType.Boolean: return Datatype.Boolean;
                case PropertyDataType.Lookup: return Datatype.Lookup;
                case PropertyDataType.MultiSelectLookup: return Datatype.MultiSelectLookup;
                case PropertyDataType.MultiLineText: return Datatype.MultiLineText;
                case PropertyDataType.Acl: return Datatype.Acl;
                case PropertyDataType.Binary: return Datatype.Binary;
                case PropertyDataType.Filetime: return Datatype.Filetime;
                default: throw new ArgumentException($"{propertyDataType} has no gRPC data type.");
            }
        }

        /// <summary>
        /// For every listed case, mapping a value there and back gives the same value.
        /// </summary>
        public static PropertyDataType MapPropertyDataType(Datatype datatype)
        {
            switch (datatype)
            {
                case Datatype.Text: return PropertyDataType.Text;
                case Datatype.Integer: return PropertyDataType.Integer;
                case Datatype.RealNumber: return PropertyDataType.Floating;
                case Datatype.Date: return PropertyDataType.Date;
                case Datatype.Time: return PropertyDataType.Time;
                case Datatype.Timestamp: return PropertyDataType.Timestamp;
                case Datatype.Boolean: return PropertyDataType.Boolean;
                case Datatype.Lookup: return PropertyDataType.Lookup;
                case Datatype.MultiSelectLookup: return PropertyDataType.MultiSelectLookup;
                case Datatype.MultiLineText: return PropertyDataType.MultiLineText;
                case Datatype.Acl: return PropertyDataType.Acl;
                case Datatype.Binary: return PropertyDataType.Binary;
                case Datatype.Filetime: return PropertyDataType.Filetime;
                default: throw new ArgumentException($"{datatype} has no property data type.");
            }
        }
    }
}

/*
 * Describes one search expression: an ExpressionType, a payload that holds at most one of seven
 * kinds of type-specific data, and a list of indirection levels. Reading Data is how callers reach
 * the payload. The payload comes back null for AlwaysTrue expressions and is otherwise created on
 * first read. Inside ExpressionData every setter clears all seven slots before storing its own
 * value, so the last slot assigned is the only one that reads non-null.
 */
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types {

    [NativeType("CMF_Expression", CustomSerializer = true)]
    public class Expression {
        public ExpressionType ExpressionType {
            get;
            set;
        }

        ExpressionData value;
        [DataMember]
        public ExpressionData Data {
            get {
                // The stored payload is not cleared here, only hidden. If ExpressionType later
                // changes away from AlwaysTrue, whatever was assigned earlier is returned again.
                if (this.ExpressionType == ExpressionType.AlwaysTrue)
                    return null;

                // Lazy creation lets callers write expr.Data.TypedValueExpressionData = x without
                // a null check. A side effect is that merely reading Data on a non-AlwaysTrue
                // expression leaves an empty ExpressionData in place.
                if (value == null) {
                    value = new ExpressionData();
                }
                return value;
            }
            // Accepts any value, including null and including while the type is AlwaysTrue. After
            // assigning null, the next read of a non-AlwaysTrue expression creates a fresh empty
            // payload.
            set {
                this.value = value; 
            }
        }

        /// <summary>
        /// Starts as an empty collection, so it is non-null unless a caller assigns null.
        /// </summary>
        public PropertyDefOrObjectTypeCollection IndirectionLevels {
            get;
            set;
        }  = new PropertyDefOrObjectTypeCollection();

        /// <summary>
        /// Tagged-union holder: the seven private fields change only through the setters below, and
        /// each setter calls Reset first.
        /// </summary>
        public class ExpressionData {

            PropertyValueExpressionData propertyValueExpressionData;
            public PropertyValueExpressionData PropertyValueExpressionData {
                get {
                    return propertyValueExpressionData;
                }
                set {
                    Reset();
                    propertyValueExpressionData = value;
                }
            }

            DocIDSegmentExpressionData docIdSegmentExpressionData;
            public DocIDSegmentExpressionData DocIDSegmentExpressionData {
                get {
                    return docIdSegmentExpressionData;
                }
                set {
                    Reset();
                    docIdSegmentExpressionData = value;
                }
            }

            StatusValueExpressionData statusValueExpressionData;
            public StatusValueExpressionData StatusValueExpressionData {
                get {
                    return statusValueExpressionData;
                }
                set {
                    Reset();
                    statusValueExpressionData = value;
                }
            }

            FileValueExpressionData fileValueExpressionData;
            public FileValueExpressionData FileValueExpressionData {
                get {
                    return fileValueExpressionData;
                }
                set {
                    Reset();
                    fileValueExpressionData = value;
                }
            }

            TypedValueExpressionData typedValueExpressionData;
            public TypedValueExpressionData TypedValueExpressionData {
                get {
                    return typedValueExpressionData;
                }
                set {
                    Reset();
                    typedValueExpressionData = value;
                }
            }

            AnyFieldExpressionData anyFieldExpressionData;
            public AnyFieldExpressionData AnyFieldExpressionData {
                get {
                    return anyFieldExpressionData;
                }
                set {
                    Reset();
                    anyFieldExpressionData = value;
                }
            }

            PermissionsExpressionData permissionsExpressionData;
            public PermissionsExpressionData PermissionsExpressionData {
                get {
                    return permissionsExpressionData;
                }
                set {
                    Reset();
                    permissionsExpressionData = value;
                }
            }

            /// <summary>
            /// Because every setter runs this first, assigning even null to one slot empties all
            /// the others. Example: set PropertyValueExpressionData, then
            /// StatusValueExpressionData; PropertyValueExpressionData now reads null.
            /// </summary>
            void Reset() {
                this.propertyValueExpressionData = null;
                this.docIdSegmentExpressionData = null;
                this.statusValueExpressionData = null;
                this.fileValueExpressionData = null;
                this.typedValueExpressionData = null;
                this.anyFieldExpressionData = null;
                this.permissionsExpressionData = null;
            }
        }
        
        /// <summary>
        /// The payload classes below are plain holders without checks. PropertyDef and ValueList
        /// are bare int ids, and the DataFunctionCall members default to null.
        /// </summary>
        public class PropertyValueExpressionData {
            public int PropertyDef { get; set; } 
            public DataFunctionCall DataFunctionCall { get; set; }
            public ParentChildBehavior ParentChildBehavior { get; set; }
        }

        public class DocIDSegmentExpressionData {
            public int SegmentSize { get; set; }
        }

        public class StatusValueExpressionData {
            public StatusType StatusType { get; set; }
            public DataFunctionCall DataFunctionCall { get; set; }
        }

        public class FileValueExpressionData {
            public FileValueType FileValueType { get; set; }
        }

        public class TypedValueExpressionData {
            public DataType DataType { get; set; }
            public int ValueList { get; set; }
            public DataFunctionCall DataFunctionCall { get; set; }
            public ParentChildBehavior ParentChildBehavior { get; set; }
        }

        public class AnyFieldExpressionData {
            public FullTextSearchFlag FullTextSearchFlags { get; set; }
        }

        public class PermissionsExpressionData
        {
            public PermissionsExpressionType PermissionsExpressionType { get; set; }
        }
    }

}

/*
 * A search condition combines a ConditionType, an Expression and a TypedValue, and the nested
 * members start as new instances. SearchConditionCollection holds lists of conditions.
 */
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types {
    [NativeType("CMF_SearchCondition")]
    public class SearchCondition {
        public ConditionType ConditionType {
            get;
            set;
        }

        /// <summary>
        /// Its native name is Expr. The new Expression starts with the default ExpressionType, so
        /// what its Data returns depends on that default.
        /// </summary>
        [NativeMember(Name = "Expr")]
        public Expression Expression { 
            get;
            set; 
        } = new Expression();

        public TypedValue Value {
            get;
            set;
        } = new TypedValue();
    }

    [NativeType("CMF_SearchConditionArray", ArrayItemsName = "SearchConditions")]
    public class SearchConditionCollection : System.Collections.ObjectModel.Collection<SearchCondition> {
        public SearchConditionCollection() {
        }
        
        /// <summary>
        /// Wraps the given list without copying it, so changes through either are seen by both.
        /// </summary>
        public SearchConditionCollection(System.Collections.Generic.IList<SearchCondition> searchConditions) : base(searchConditions) {
        }
    }
}

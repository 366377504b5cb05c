using MFilesAPI;
using Newtonsoft.Json.Linq;
using System;

namespace CyviRel.IntelligenceServices.Libs
{
    public partial class HistoryExtractor
        {
            /// <summary>
            /// Builds the condition "the lookup property refers to this object" from a query string
            /// in the form a vault reference suggestion gives (<see cref="ObjID"/> in JSON form).
            /// Returns null when the string names no object of the property's value list.
            /// </summary>
            private SearchCondition GetLookupSearchCondition(PropertyDef propertyDef, string queryString)
            {
                if (string.IsNullOrWhiteSpace(queryString))
                {
                    return null;
                }

                int objectType, id;
                try
                {
                    var json = JObject.Parse(queryString.Replace('\0', ' '));
                    objectType = (int)json["Type"];
                    id = (int)json["ID"];
                }
                catch (Exception)
                {
                    return null;
                }

                if (objectType != propertyDef.ValueList)
                {
                    return null;
                }

                var sc = new SearchCondition();
                sc.ConditionType = MFConditionType.MFConditionTypeEqual;
                sc.Expression.SetPropertyValueExpression(propertyDef.ID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
                sc.TypedValue.SetValue(MFDataType.MFDatatypeLookup, id);
                return sc;
            }
        }
}

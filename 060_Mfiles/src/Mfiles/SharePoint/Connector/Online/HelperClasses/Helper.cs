/*
 * Uses reflection to find the Queryable.Where overload whose predicate is an Expression of Func
 * with TSource and Boolean, not the overload whose predicate also takes an element index. The
 * match is made on the printed names of the parameter types. The result is the open generic method
 * definition, so a caller must close it with MakeGenericMethod before invoking it. When nothing
 * matches, a warning is logged and null is returned.
 */
using Microsoft.SharePoint.Client;
using System.Linq;
using System.Reflection;
using Mfiles.Connectors.Wrapping;
using CyviRel.Logging;
using Mfiles.SharePoint.Connector.Core.HelperClasses;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using System;

namespace Mfiles.SharePoint.Connector.Online.HelperClasses
{
    public class Helper
    {
        public static MethodInfo ResolveGenericWhereMethod()
        {
            // The term "generic" here (not to be confused with the C# language
            // feature called "generics") refers to the declaration of the methods 
            // in the abstract System.Linq.Queryable class.
            MethodInfo whereMethod = null;
            var genericMethods = typeof(Queryable).GetMethods().Where(m => m.Name == "Where");
            foreach (var method in genericMethods)
            {
                var parameters = method.GetParameters();
                // The index overload also has two parameters, but its predicate type is Func`3
                // with an Int32 argument, so the string check on the second parameter is what
                // tells the two overloads apart.
                if (parameters.Count() == 2 &&
                    parameters[0].ToString().Contains("System.Linq.IQueryable`1[TSource]") &&
                    parameters[1].ToString().Contains("System.Linq.Expressions.Expression`1[System.Func`2[TSource,System.Boolean]]"))
                {
                    whereMethod = method;
                    break;
                }
            }

            // Callers receive null in this case and must cope with it.
            if (whereMethod == null)
            {
                MfLog.Warn("Could not filter out blacklisted folders on SharePoint server.");
            }

            return whereMethod;
        }
    }
}

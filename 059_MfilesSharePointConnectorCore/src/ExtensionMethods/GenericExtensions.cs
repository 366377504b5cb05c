/*
 * Guard extension that throws ArgumentNullException carrying the given argument name when the
 * reference is null, and otherwise returns that same reference so calls can be chained.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Mfiles.SharePoint.Connector.Core.ExtensionMethods
{
    public static class GenericExtensions
    {
        [DebuggerHidden]
        public static T EnsureNotNull<T>(this T value, string argumentName)
            where T : class
        {
            if (value is null)
                throw new ArgumentNullException(argumentName);

            return value;
        }
    }
}

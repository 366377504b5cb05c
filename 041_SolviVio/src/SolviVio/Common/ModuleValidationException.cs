using System;
using System.Collections.Generic;

namespace SolviVio.Common
{
    /// <summary>
    /// Module validation exception occurs when the installed modules are not correctly configured.
    /// </summary>
    public class ModuleValidationException : ApplicationException
    {
        /// <summary>
        /// List of modules that have failed to load.
        /// </summary>
        public List<string> ErrorModules { get; set; }

        /// <summary>
        /// The list is stored by reference, so later changes by the caller are visible through
        /// ErrorModules.
        /// </summary>
        public ModuleValidationException( string message, List<string> errorModules ) : base( message )
        {
            ErrorModules = errorModules;
        }
    }
}

using MFilesAPI;
using System;
using System.Collections.Generic;

namespace CyviRel.Extensibility.Terminologies
{
    /// <summary>
    /// Allows you to map sub-terms to values.
    /// </summary>
    /// <remarks>Use this class as a child class of <see cref="TermMap"/>, or (if there is no reason to distinguish instance from sub-term) 
    /// as an independent declaration. Do not use this class directly as a child class. </remarks>
    public abstract class SubTermMap
        : MarshalByRefObject
    {
        /// <summary>
        /// The term that specifies the value pair. You can specify either an external taxonomy, or a generic structural term.
        /// </summary>
        /// <returns>Term identifier.</returns>
        public abstract string Term { get; }

        /// <summary>
        /// Defines a value for this particular term.
        /// </summary>
        /// <returns>Value for the term.</returns>
        public abstract TypedValue GetValue( Vault vault = null );


        /// <summary>
        /// If this term declaration has sub terms, these provide further values associated with this term.
        /// </summary>
        /// <returns>Sub-terms (if any).</returns>
        public abstract IEnumerable<SubTermMap> SubTerms { get; }
    }

    /// <summary>
    /// Allows you to map instance terms and attribute terms to values.
    /// </summary>
    /// <remarks>Use this class as a child class of the intelligence service <see cref="CyviRel.Extensibility.IntelligenceServices.MetadataSuggestionDeclaration"/> declaration. 
    /// Do not use this class or derived classes directly inside this derived class. </remarks>
    public abstract class TermMap
        : MarshalByRefObject
    {
        /// <summary>
        /// The term that specifies the value pair. You can specify either an external taxonomy, or a generic structural term.
        /// </summary>
        /// <returns>Term identifier.</returns>
        public abstract string Term { get; }

        /// <summary>
        /// Defines a value for this particular term.
        /// </summary>
        /// <returns>Value for the term.</returns>
        public abstract TypedValue GetValue( Vault vault = null );

        /// <summary>
        /// If this is an attribute term declaration, these terms further specify the attributes further and modify the value we accept.
        /// </summary>
        /// <returns>Attribute terms (if any).</returns>
        public abstract IEnumerable<TermMap> InstanceTerms { get; }

        /// <summary>
        /// If this term declaration has sub terms, these provide further values associated with this term.
        /// </summary>
        /// <returns>Sub-terms (if any).</returns>
        public abstract IEnumerable<SubTermMap> SubTerms { get; }
    }
}

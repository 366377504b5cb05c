using CyviRel.Extensibility.Common;
using CyviRel.Extensibility.Terminologies;
using System;
using System.Collections.Generic;

namespace CyviRel.Extensibility.IntelligenceServices
{
	/// <summary>
	/// Base class for intelligence service extension declarations.
	/// </summary>
	public abstract class IntelligenceServiceDeclaration
		: ExtensionDeclaration
	{

        /// <summary>
        /// Suggestions in this intelligence service.
        /// </summary>
        public abstract IEnumerable<MetadataSuggestionDeclaration> Suggestions { get; }
        
		/// <summary>
		/// Defines the timeout in seconds.
		/// </summary>
		/// <remarks>This is normally an immutable value.</remarks>
		[Obsolete( "Use 'TimeoutInSeconds' instead." )]
		public virtual uint TimeoutSeconds => TimeOutSeconds;

		/// <summary>
		/// Defines the timeout in seconds.
		/// </summary>
		/// <remarks>This is normally an immutable value.</remarks>
		public virtual uint TimeoutInSeconds => TimeoutSeconds;

		/// <summary>
		/// Defines the timeout in seconds.
		/// </summary>
		/// <remarks>This is normally an immutable value.</remarks>
		[Obsolete( "Use 'TimeoutInSeconds' instead." )]
		public abstract uint TimeOutSeconds { get; }
		/// <summary>
		/// Defines the maximum number of suggestions to generate for an individual term.
		/// </summary>
		/// <remarks>This is normally an immutable value.</remarks>
		public abstract uint MaxNumberOfSuggestionsPerTerm { get; }

        /// <summary>
        /// If set, new intelligence service only diagnostics suggestions are output into the specified property.
        /// This is useful for analyzing why certain intelligence service suggestions were not generated as actual suggestions.
        /// </summary>
        public abstract int? DiagnosticsOutputPropertyDefId { get; }
	}
}

using System;
using System.Collections.Generic;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;

namespace SolviVio.Placeholders.Commands
{
	/// <summary>
	/// Returns a static context.
	/// </summary>
	public class StaticContextPlaceholder : PlaceholderCommandHandler
	{
		/// <summary>
		/// The context (expected to be read-only) returned by this command.
		/// </summary>
		public IExpansionContext Context { get; private set; }

		/// <inheritdoc />
		public override ExpansionContextType ContextType
			=> this.Context.ContextType;

		/// <inheritdoc />
		public override ExpansionContextType[] AcceptsContextTypes =>
			new[]
			{
				ExpansionContextType.None,
			};

		/// <inheritdoc />
		protected override PlaceholderLevelType[] SupportedTypes
			=> new PlaceholderLevelType[]
			{
				PlaceholderLevelType.Command,
			};

		/// <summary>
		/// Creates a context provider for the current context.
		/// </summary>
		/// <param name="context"></param>
		public StaticContextPlaceholder(IExpansionContext context)
		{
			// The context is required because ContextType reads from it; a null here would fail
			// later on every type query.
			if ( context == null )
				throw new ArgumentNullException( nameof( context ) );
			this.Context = context;
		}

		/// <inheritdoc />
		public override ExpandedLevel Expand( IExpansionContext context, ObjVerExReadCache cache )
		{
			// Return the static context.
			return new ExpandedLevel( this.Level, context, this.Context.Clone(), null, null );
		}

		/// <inheritdoc />
		protected override List<PlaceholderTemplateIssue> Initialize()
		{
			// Nothing to parse or resolve, so initialization never reports issues.
			return new List<PlaceholderTemplateIssue>( );
		}
	}

	/// <summary>
	/// Provides for a static context.
	/// </summary>
	public class StaticContextPlaceholderProvider
		: IStaticPlaceholderProvider
	{
		/// <inheritdoc />
		public string Command { get; private set; }

		/// <inheritdoc />
		public string DisplayName { get; private set; }

		/// <summary>
		/// The static context.
		/// </summary>
		public IExpansionContext Context { get; private set; }

		/// <summary>
		/// Creates a new static context handler.
		/// </summary>
		/// <param name="command"></param>
		/// <param name="context"></param>
		public StaticContextPlaceholderProvider(string command, IExpansionContext context)
			: this( command, null, context )
		{
		}

		/// <summary>
		/// Creates a new static context handler.
		/// </summary>
		/// <param name="command"></param>
		/// <param name="displayName"></param>
		/// <param name="context"></param>
		public StaticContextPlaceholderProvider(string command, string displayName, IExpansionContext context)
		{
			// The command must be non-blank and start with a letter; for example "9x" is rejected
			// with an ArgumentException, while an empty or whitespace value throws
			// ArgumentNullException.
			if ( string.IsNullOrWhiteSpace( command ) )
				throw new ArgumentNullException( nameof( command ) );
			if ( ! char.IsLetter( command[0] ) )
				throw new ArgumentException( "Must start with a letter.", nameof( command ) );
			if ( context == null )
				throw new ArgumentNullException( nameof( context ) );
			this.Command = command;
			this.DisplayName = displayName;
			this.Context = context;
		}

		/// <inheritdoc />
		public PlaceholderCommandHandler GetHandler()
		{
			// Each call builds a new handler, but all of them share this provider's context
			// object; Expand returns clones so callers do not modify it.
			return new StaticContextPlaceholder( this.Context );
		}
	}

}

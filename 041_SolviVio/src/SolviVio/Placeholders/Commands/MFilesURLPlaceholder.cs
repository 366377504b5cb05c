using System;
using System.Collections.Generic;
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;
using MFilesAPI;

namespace SolviVio.Placeholders.Commands
{
	/// <summary>
	/// Outputs a M-Files URL from objects in the context.
	/// </summary>
	public class MFilesUrlPlaceholder : SimpleObjectToTextPlaceholderBase
	{
		/// <inheritdoc />
		public override bool LoadObjects => true;

		/// <summary>
		/// The platform that should be targeted by the URL.
		/// </summary>
		public UrlTargetPlatform Platform { get; private set; }

		/// <summary>
		/// If set to <c>true</c> a link to specific version of an object is returned.
		/// </summary>
		public bool SpecificVersion { get; private set; }

		/// <summary>
		/// Specifies the type of URL to output.
		/// </summary>
		public MFilesURLType UrlType { get; private set; }

		/// <summary>
		/// Creates a new M-Files URL placeholder handler.
		/// </summary>
		/// <param name="platform"></param>
		/// <param name="specificVersion"></param>
		/// <param name="urlType"></param>
		public MFilesUrlPlaceholder( UrlTargetPlatform platform = UrlTargetPlatform.Desktop, bool specificVersion = false, MFilesURLType urlType = MFilesAPI.MFilesURLType.MFilesURLTypeShow )
		{
			// The defaults give a desktop link to the latest version in show mode.
			this.Platform = platform;
			this.SpecificVersion = specificVersion;
			this.UrlType = urlType;
		}

		/// <summary>
		/// Returns a placeholder provider.
		/// </summary>
		/// <param name="command"></param>
		/// <param name="displayName"></param>
		/// <param name="platform"></param>
		/// <param name="specificVersion"></param>
		/// <param name="urlType"></param>
		/// <returns></returns>
		public static MFilesUrlPlaceholderCommandProvider GetProvider
			( 
				string command = "MFILESURL",
			    string displayName = null,
				UrlTargetPlatform platform = UrlTargetPlatform.Desktop,
				bool specificVersion = false,
				MFilesURLType urlType = MFilesURLType.MFilesURLTypeShow
			)
		{
			// The provider stores these options and creates a new handler with them for each use.
			return new MFilesUrlPlaceholderCommandProvider(command, displayName, platform, specificVersion, urlType);
		}

		/// <inheritdoc />
		public override string GetObjectText( ObjVerEx objVerEx )
		{
			return UrlHelper.GetObjectUrl(objVerEx, this.Platform, this.SpecificVersion, this.UrlType );
		}
	}

	/// <summary>
	/// Provides URL options.
	/// </summary>
	public class MFilesUrlPlaceholderCommandProvider
		: IPlaceholderCommandProvider
	{
		/// <inheritdoc />
		public string Command { get; private set; }

		/// <inheritdoc />
		public string DisplayName { get; private set; }

		/// <inheritdoc />
		public UrlTargetPlatform Platform { get; private set; }

		/// <inheritdoc />
		public bool SpecificVersion { get; private set; }

		/// <inheritdoc />
		public MFilesURLType UrlType { get; private set; }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="command"></param>
		/// <param name="platform"></param>
		/// <param name="specificVersion"></param>
		/// <param name="urlType"></param>
		public MFilesUrlPlaceholderCommandProvider ( string command, UrlTargetPlatform platform, bool specificVersion, MFilesURLType urlType )
			: this( command, null, platform, specificVersion, urlType )
		{
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="command"></param>
		/// <param name="displayName"></param>
		/// <param name="platform"></param>
		/// <param name="specificVersion"></param>
		/// <param name="urlType"></param>
		public MFilesUrlPlaceholderCommandProvider
			( 
				string command, 
				string displayName,
				UrlTargetPlatform platform,
				bool specificVersion, 
				MFilesURLType urlType
		    )
		{
			// The same command rules as the static provider apply: non-blank and starting with a
			// letter.
			if ( string.IsNullOrWhiteSpace( command ) )
				throw new ArgumentNullException( nameof( command ) );
			if ( ! char.IsLetter( command[0] ) )
				throw new ArgumentException( "Must start with a letter.", nameof( command ) );
			this.Command = command;
			this.DisplayName = displayName;
			this.Platform = platform;
			this.SpecificVersion = specificVersion;
			this.UrlType = urlType;
		}

		/// <inheritdoc />
		public PlaceholderCommandHandler GetHandler()
		{
			// Each handler gets the provider's options, so all uses of one command produce the
			// same kind of URL.
			return new MFilesUrlPlaceholder( this.Platform, this.SpecificVersion, this.UrlType );
		}
	}


	/// <summary>
	/// For getting the old version.
	/// </summary>
	public class OldPropertyPlaceholder
		: PropertyPlaceholder
	{
		/// <inheritdoc />
		public override ExpandedLevel Expand( IExpansionContext context, ObjVerExReadCache cache )
		{
			ObjectContext newContext = new ObjectContext();
			foreach ( ObjVerEx objVerEx in context as ObjectContext )
			{
				// Each object is replaced by its previous version before the property lookup, so
				// the base command reads old values.
				newContext.Add( objVerEx.PreviousVersion );
			}
			return base.Expand( newContext, cache );
		}

		/// <inheritdoc />
		public override IEnumerable<ClientPlaceholderCommand> GetClientDefinitions( string commandName, string displayName )
		{
			foreach ( var clientDefinition in base.GetClientDefinitions( commandName, displayName ) )
			{
				// Option suggestions and value format are turned off in the client for this
				// command.
				clientDefinition.SuggestOptions = false;
				clientDefinition.ValueFormat = null;
				yield return clientDefinition;
			}
		}
	}

}

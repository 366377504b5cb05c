using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// The mode for logging on
	/// </summary>
	public enum LogonMode
	{
		/// <summary>
		/// Use the service account / logged on user, without impersonation
		/// </summary>
		LogOnLocally = 0,
		/// <summary>
		/// Use given network credentials when connecting, using impersonation
		/// </summary>
		NetworkCredentials = 1
	}

	/// <summary>
	/// Settings pertaining to locations and logon mode
	/// </summary>
	public class LocationSettings
	{
		RepositoryConnectorConfiguration<ConfigurationRoot> configuration;

		/// <summary>
		/// Locations is a read-only view over this list, so entries added in the constructor show
		/// through it.
		/// </summary>
		private List<LocationInfo> PrivateLocations { get; } = new List<LocationInfo>();

		/// <summary>
		/// The mode in which locations are configured
		/// </summary>
		public LocationMode LocationMode
		{
			get
			{
				return this.configuration.CustomConfiguration.LocationMode;
			}
		}

		/// <summary>
		/// Returns the configured single location
		/// </summary>
		public LocationInfo LocationSingle
		{
			get
			{
				// Valid only in single location mode; throws when the list is empty.
				if ( LocationMode != LocationMode.Single )
					throw new InvalidOperationException();
				else
					return this.Locations.First();
			}
		}

		/// <summary>
		/// Returns all configured locations
		/// </summary>
		public ReadOnlyCollection<LocationInfo> Locations { get; }

		/// <summary>
		/// Returns the way logon should be done to the given locations
		/// </summary>
		public LogonMode LogonMode { get; }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="configuration">Configuration of the connection</param>
		public LocationSettings( RepositoryConnectorConfiguration<ConfigurationRoot> configuration )
		{
			this.configuration = configuration;
			this.Locations = PrivateLocations.AsReadOnly();
			if ( configuration.CustomConfiguration.LocationMode == LocationMode.Single )
			{
				// Single location mode always adds exactly one entry with an empty identity, even
				// when the path is empty.
				PrivateLocations.Add( new LocationInfo(
					configuration.CustomConfiguration.ConfigurationSingleLocation,
					string.Empty
				) );
			}
			else
			{
				PrivateLocations.AddRange(
					configuration.CustomConfiguration.Locations.Select(
						loc => new LocationInfo( loc.Path, loc.Identity )
					)
				);
			}

			// Specify the logon mode.
			if ( configuration.CustomConfiguration.LocationAccessMode == LocationAccessMode.Automatic )
			{
				// Use automatic mode.
				LogonMode = this.Locations.All( location => FilePathUtilities.IsRemoteUncPath( location.Path, false ) )
					? LogonMode.NetworkCredentials
					: LogonMode.LogOnLocally;
			}
			else if ( configuration.CustomConfiguration.LocationAccessMode == LocationAccessMode.NetworkCredentials )
			{
				// Always use network credentials.
				LogonMode = LogonMode.NetworkCredentials;
			}
			else
			{
				// Otherwise log on locally.
				LogonMode = LogonMode.LogOnLocally;
			}
		}

		/// <summary>
		/// Finds a location based on its identity, or returns null
		/// </summary>
		public LocationInfo FindLocationByIdentity( string identity )
		{
			return this.Locations.FirstOrDefault( i => i.Identity.Equals( identity, StringComparison.InvariantCultureIgnoreCase ) );
		}

		/// <summary>
		/// Finds a location based on an absolute path
		/// </summary>
		public LocationInfo FindLocationByPath( string absolutePath )
		{
			// The first location whose path is equal to, or followed by a separator in, the given
			// path is returned; "c:\data2" does not match "c:\data".
			StringComparison comparison = StringComparison.InvariantCultureIgnoreCase;
			return Locations.FirstOrDefault( location =>
				// The file / folder must be within the location.
				absolutePath.StartsWith( location.Path, comparison ) &&
				(
					absolutePath.Equals( location.Path, comparison ) ||
					absolutePath.StartsWith( $"{location.Path}{Path.DirectorySeparatorChar}", comparison ) ||
					absolutePath.StartsWith( $"{location.Path}{Path.AltDirectorySeparatorChar}", comparison )
				)
			);
		}

		/// <summary>
		/// Validates the location network folder
		/// </summary>
		public void Validate()
		{
			// Only single location mode is checked; other modes pass with any number of locations.
			if ( LocationMode == LocationMode.Single )
			{
				// Single location -mode.
				if ( Locations.Count == 0 )
					throw new ConnectorException( default( ErrorType ), ErrorStrings.LocationPathEmpty );
				else if ( Locations.Count > 1 )
					throw new ConnectorException( default( ErrorType ), ErrorStrings.CannotContainMultipleLocations );
				else if ( string.IsNullOrEmpty( LocationSingle.Path ) )
					throw new ConnectorException( default( ErrorType ), ErrorStrings.LocationPathEmpty );
			}
		}

		/// <summary>
		/// Determines if the vault is configured using only local share(s)
		/// </summary>
		/// <returns>True if all locations are local, even if they are network shares</returns>
		public bool IsLocalShare()
		{
			// Paths without an authority, or whose host equals the machine name, count as local;
			// the Uri constructor throws on a path it cannot parse.
			return Locations.All( location =>
			{
				var locationUri = new Uri( location.Path );
				return
					string.IsNullOrEmpty( locationUri.Authority ) ||
					string.Equals( locationUri.Authority, Environment.MachineName, StringComparison.OrdinalIgnoreCase );
			} );
		}
	}
}

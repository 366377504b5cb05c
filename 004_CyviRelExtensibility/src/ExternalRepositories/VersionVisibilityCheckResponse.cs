using System;
using System.ComponentModel;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Represents a version visibility check response.
	/// You should construct instances of this using the static methods in this class.
	/// </summary>
	[Serializable]
	public class VersionVisibilityCheckResponse : IResponse
	{
		#region Constructing responses

		/// <summary>
		/// Constructs a response saying that the version is visible.
		/// </summary>
		/// <param name="requestedIdentity">The requested identity.</param>
		/// <param name="latestVisibleVersionIdentity">Identity of the latest visible version.</param>
		/// <returns>A response saing that the version checked is visible.</returns>
		public static VersionVisibilityCheckResponse CreateVisible(
			ObjectVersionIdentity requestedIdentity,
			ObjectVersionIdentity latestVisibleVersionIdentity)
		{
			// The constructor requires the latest visible identity to be an exact version. When
			// the request names an exact version, the two identities must be equal.
			return new VersionVisibilityCheckResponse(requestedIdentity, latestVisibleVersionIdentity, true, null);
		}

        /// <summary>
		/// Constructs a response saying that the version is to be recognized as missing version.
		/// Such versions are cleaned up by M-Files server from the local cache only when certain maintenance operation runs.
		/// </summary>
		/// <param name="requestedIdentity">Requested identity.</param>
		/// <returns>A response saing that the version checked is visible.</returns>
		public static VersionVisibilityCheckResponse CreateVisibleAsMissingVersion(
			ObjectVersionIdentity requestedIdentity)
		{
			// An exact requested version is passed as its own latest identity so that the
			// constructor's match check succeeds. A latest-version request passes no latest identity.
			return new VersionVisibilityCheckResponse(requestedIdentity, requestedIdentity.IsLatest ? null : requestedIdentity, true, null);
		}

		/// <summary>
		/// Constructs a response saying that the version is not visible.
		/// </summary>
		/// <param name="checkedVersion">The version checked.</param>
		/// <returns>A response saying that the version checked is not visible.</returns>
		public static VersionVisibilityCheckResponse CreateObjectNotVisible(
			ObjectVersionIdentity checkedVersion)
		{
			// Both constructor checks are skipped when the response is not visible, so any
			// requested identity is accepted, including a latest reference.
			return new VersionVisibilityCheckResponse(checkedVersion, null, false, null);
		}

		/// <summary>
		/// Constructs a response saying that the version is not visible, but some another version is.
		/// </summary>
		/// <param name="checkedVersion">The identity of the version checked.</param>
		/// <param name="latestVisibleVersion">The version that is visible.</param>
		/// <returns>A response saying that another version is visible.</returns>
		/// <exception cref="ArgumentException"><paramref name="checkedVersion" /> and <paramref name="latestVisibleVersion" /> do not match or both point to the same version, or if <paramref name="checkedVersion" /> refers to the latest version.</exception>
		public static VersionVisibilityCheckResponse CreateAnotherVersionVisible(
			ObjectVersionIdentity checkedVersion,
			ObjectVersionInfo latestVisibleVersion)
		{
			// The base comparer looks at Type and Id only, so different versions of the same
			// object pass this check.
			if (!ObjectIdentity.EqualityComparer.Equals(checkedVersion, latestVisibleVersion.Identity))
			{
				throw new ArgumentException(
					"The arguments '" + nameof(checkedVersion) + "' and '" + nameof(latestVisibleVersion)
						+ "' are not object versions of the same object.");
			}

			if (checkedVersion.IsLatest)
			{
				throw new ArgumentException(
					"The argument '" + nameof(checkedVersion) + "' requests "
						+ "the latest version, and '" + nameof(latestVisibleVersion)
						+ "' refers to a visible version. Use '" + nameof(VersionVisibilityCheckResponse.CreateVisible) + "' method instead.");
			}

			// Equals compares Type, Id and VersionId. A differing SortKey alone does not make the
			// versions distinct.
			if (checkedVersion.Equals(latestVisibleVersion.Identity))
			{
				throw new ArgumentException(
					"The arguments '" + nameof(checkedVersion) + "' and '" + nameof(latestVisibleVersion)
						+ "' represent the same version. Use the method '" + nameof(CreateVisible)
						+ "' instead.");
			}

			// The identity is taken from the info, and the constructor rejects it if it is a
			// latest reference.
			return new VersionVisibilityCheckResponse(checkedVersion, latestVisibleVersion.Identity, false, latestVisibleVersion);
		}

		#endregion Constructing responses

		/// <summary>
		/// Gets or sets the requested version identity.
		/// </summary>
		public ObjectVersionIdentity RequestedIdentity { get; set; }

		/// <summary>
		/// Whether or not the version checked was visible.
		/// </summary>
		public bool Visible { get; private set; }

		/// <summary>
		/// The latest visible version as found by the connector.
		/// </summary>
		public ObjectVersionInfo LatestVisibleVersion { get; private set; }

		/// <summary>
		/// The identity of the latest visible version.
		/// </summary>
		public ObjectVersionIdentity LatestVisibleVersionIdentity { get; private set; }

		/// <summary>
		/// If there was an error, error information.
		/// </summary>
		public ErrorInfo Error { get; set; }

		/// <summary>
		/// Gets whether or not the response was successful.
		/// </summary>
		public bool Successful { get { return this.Error == null; } }

		/// <summary>
		/// Gets whether the check was visible or not.
		/// This field is backwards compatible only and should not be used.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public object Result { get { return this.Visible;} }

		#region Private implementation for constructors

		/// <summary>
		/// The explicit implementation exposes the requested identity through IResponse as the base
		/// Identity type.
		/// </summary>
		Identity IResponse.RequestedIdentity => this.RequestedIdentity;

		private VersionVisibilityCheckResponse(
			ObjectVersionIdentity requestedIdentity,
			ObjectVersionIdentity latestVisibleVersionIdentity,
			bool visible,
			ObjectVersionInfo latestVisibleVersion)
		{
			// Responses must carry a resolved version, never a latest reference, as the visible
			// identity.
			if (latestVisibleVersionIdentity != null && latestVisibleVersionIdentity.IsLatest)
			{
				throw new ArgumentException(
					"The argument '" + nameof(latestVisibleVersionIdentity)
						+ "' refers to the latest version. The connector should resolve the latest version actual identity.");
			}

			// A visible exact request must name the same version as the latest visible identity. A
			// visible latest request accepts any exact identity or none.
			if (visible && !requestedIdentity.IsLatest && !requestedIdentity.Equals(latestVisibleVersionIdentity))
			{
				throw new ArgumentException(
					"The argument '" + nameof(requestedIdentity) + "' refers to an exact version. The version in '"
						+ nameof(latestVisibleVersionIdentity) + "' must match '" + nameof(requestedIdentity) + "'.");
			}

			// RequestedIdentity and Error stay publicly settable, so values assigned later bypass
			// these checks.
			this.RequestedIdentity = requestedIdentity;
			this.Visible = visible;
			this.LatestVisibleVersion = latestVisibleVersion;
			this.LatestVisibleVersionIdentity = latestVisibleVersionIdentity;
		}

		#endregion Private implementation for constructors

		#region Compatibility API

		/// <summary>
		/// Constructs a response saying that the version is visible.
		/// </summary>
		/// <param name="checkedVersion">The version that is visible.</param>
		/// <returns>A response saing that the version checked is visible.</returns>
		[System.Obsolete("The requested identity might refer to the latest version. Use the " + nameof(CreateVisible) + " method which takes the requested identity and latest visible version as separate parameters.")]
		public static VersionVisibilityCheckResponse CreateVisible(
			ObjectVersionIdentity checkedVersion)
		{
			if (checkedVersion.IsLatest)
			{
				throw new ArgumentException(
					"The argument '" + nameof(checkedVersion) + "' refers to the latest version. "
						+ "The connector should resolve the exact identity of the latest version. Use the method '" + nameof(CreateVisible)
						+ "' overload that receives the resolved latest version details and provide the identity of the latest version.");
			}
			// Passing the same identity twice satisfies the constructor's match check.
			return new VersionVisibilityCheckResponse(checkedVersion, checkedVersion, true, null);
		}

		/// <summary>
		/// Constructs a response saying that the version is visible.
		/// </summary>
		/// <param name="requestedIdentity">The requested identity.</param>
		/// <param name="latestVisibleVersion">The version that is visible.</param>
		/// <returns>A response saing that the version checked is visible.</returns>
		[System.Obsolete("M-Files does not need information about the object when the requested version is visible. Use the version which takes the identities as " + nameof(ObjectVersionIdentity) + " objects.")]
		public static VersionVisibilityCheckResponse CreateVisible(
			ObjectVersionIdentity requestedIdentity,
			ObjectVersionInfo latestVisibleVersion)
		{
			if (!ObjectIdentity.EqualityComparer.Equals(requestedIdentity, latestVisibleVersion.Identity))
			{
				throw new ArgumentException(
					"The arguments '" + nameof(requestedIdentity) + "' and '" + nameof(latestVisibleVersion)
						+ "' are not object versions of the same object.");
			}

			// A latest request passes this check no matter which version the info holds.
			if (!requestedIdentity.IsLatest && !requestedIdentity.Equals(latestVisibleVersion.Identity))
			{
				throw new ArgumentException(
					"The arguments '" + nameof(requestedIdentity) + "' and '" + nameof(latestVisibleVersion)
						+ "' represent different version. Use the method '" + nameof(CreateAnotherVersionVisible)
						+ "' instead.");
			}

			// The resolved identity and the info are passed on as the latest visible version.
			return new VersionVisibilityCheckResponse(requestedIdentity, latestVisibleVersion.Identity, true, latestVisibleVersion);
		}

		#endregion Compatibility API
	}
}

using System;
using System.Drawing;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Internal data holder for repository icons
    /// </summary>
	[Serializable]
	public class RepositoryIcon : IDisposable
    {
		/// <summary>
		/// Constructs a new repository icon data holder.
		/// </summary>
		/// <param name="iconId">The icon identifier.</param>
		/// <param name="icon">The .NET icon.</param>
        public RepositoryIcon(string iconId, Icon icon)
        {
            this.IconId = iconId;
            // The icon is owned from here on: Dispose disposes it. An icon passed in must not be
            // used elsewhere once this object is disposed.
            this.Icon = icon;
        }

		#region IDisposable Support
		private bool disposedValue = false;

		/// <summary>
		/// Disposes this object.
		/// </summary>
		/// <param name="disposing">Whether or not managed resources are disposed.</param>
		protected virtual void Dispose(bool disposing)
		{
			// The guard makes repeated Dispose calls harmless.
			if (!disposedValue)
			{
				// From the finalizer, disposing is false. The icon is then left to its own
				// finalization and only the reference is cleared.
				if (disposing)
				{
					if (this.Icon != null)
					{
						this.Icon.Dispose();
					}
				}

				// After disposal Icon is null, so readers must check it. Replacing Icon through
				// the public setter does not dispose the previous icon.
				this.Icon = null;

				disposedValue = true;
			}
		}

		/// <summary>
		/// Finalizes this.
		/// </summary>
		~RepositoryIcon()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(false);
		}

		/// <summary>
		/// Disposes this instance.
		/// </summary>
		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Gets the identifier as a string.
		/// </summary>
		/// <returns>The icon identifier converted as a string.</returns>
		public override string ToString()
		{
			return IconId;
		}

		#endregion

		/// <summary>
		/// The icon identifier.
		/// </summary>
		public string IconId { get; }

		/// <summary>
		/// The .NET icon object.
		/// </summary>
		public Icon Icon { get; set; }
	}
}

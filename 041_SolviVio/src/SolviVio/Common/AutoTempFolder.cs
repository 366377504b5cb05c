using System;

namespace SolviVio.Common
{
	/// <summary>
	/// Automated temporary folder management
	/// </summary>
	public class AutoTempFolder
		: IDisposable
	{
		/// <summary>
		/// A empty instance
		/// </summary>
		public static readonly AutoTempFolder Empty = new AutoTempFolder();

		/// <summary>
		/// The constructor is private; instances come only from Create, Attach or Empty.
		/// </summary>
		AutoTempFolder()
		{
			this.Path = string.Empty;
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~AutoTempFolder()
		{
			// Running from the finalizer deletes the folder even if Dispose was never called.
			this.Dispose(false);
		}

		/// <summary>
		/// Creates an automated temporary folder.
		/// </summary>
		/// <returns>The automated folder.</returns>
		public static AutoTempFolder Create()
		{
			return new AutoTempFolder()
			{
				Path = SysUtils.CreateTempFolder()
			};
		}

		/// <summary>
		/// Attaches an automated temporary folder to an existing one.
		/// </summary>
		/// <param name="path">The path to the temporary folder.</param>
		/// <returns>The automated folder.</returns>
		public static AutoTempFolder Attach(string path)
		{
			return new AutoTempFolder()
			{
				Path = path
			};
		}

		/// <summary>
		/// Detaches this instance from the automated management.
		/// </summary>
		/// <returns>The path to the temporary folder.</returns>
		public string Detach()
		{
			var result = this.Path;
			// After Detach the path is empty, so disposing no longer touches the folder and the
			// caller owns it.
			this.Path = "";
			return result;
		}

		/// <summary>
		/// Determines whether this instance has a path set.
		/// </summary>
		public bool IsValid
		{
			get
			{
				return this.Path.Length > 0;
			}
		}

		/// <summary>
		/// Public Dispose method
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Internal Dispose method.
		/// </summary>
		/// <param name="disposing">Are we running the method in the Dispose method or in the finializer?</param>
		protected virtual void Dispose(bool disposing)
		{
			try
			{
				// Delete failures are logged rather than thrown, so a locked folder does not crash
				// Dispose or the finalizer.
				SysUtils.DeleteFromDisk(this.Path);
				this.Path = "";
			}
			catch (Exception e)
			{
				SysUtils.ReportErrorToEventLog(e);
			}
		}

		/// <summary>
		/// Gets the local folder path.
		/// </summary>
		public string Path { get; private set; }
	}
}

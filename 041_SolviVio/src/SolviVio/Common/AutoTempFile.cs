using System;

namespace SolviVio.Common
{
	/// <summary>
	/// Automated temporary file management
	/// </summary>
	public class AutoTempFile
		: IDisposable
	{
		/// <summary>
		/// A empty instance
		/// </summary>
		public static readonly AutoTempFile Empty = new AutoTempFile();

		/// <summary>
		/// The constructor is private; instances come only from Create, Attach or Empty.
		/// </summary>
		AutoTempFile()
		{
			this.Path = string.Empty;
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~AutoTempFile()
		{
			// Running from the finalizer deletes the file even if Dispose was never called.
			this.Dispose(false);
		}

		/// <summary>
		/// Creates a new automated temporary file.
		/// </summary>
		/// <param name="extension">The file estension/type.</param>
		/// <returns>The automated file.</returns>
		public static AutoTempFile Create(string extension = "")
		{
			return new AutoTempFile()
			{
				Path = SysUtils.GetTempFileName(extension)
			};
		}

		/// <summary>
		/// Attaches an automated temporary folder to an existing one.
		/// </summary>
		/// <param name="path">The path to the temporary file.</param>
		/// <returns>The automated file.</returns>
		public static AutoTempFile Attach(string path)
		{
			return new AutoTempFile()
			{
				Path = path
			};
		}

		/// <summary>
		/// Detaches this instance from the automated management.
		/// </summary>
		/// <returns>The path to the temporary file.</returns>
		public string Detach()
		{
			var result = this.Path;
			// After Detach the path is empty, so disposing deletes nothing and the caller owns the
			// file.
			this.Path = string.Empty;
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
				// Disposing the shared Empty instance passes an empty path here. Errors are logged
				// rather than thrown, so the finalizer never crashes the process.
				SysUtils.DeleteFromDisk(this.Path);
				this.Path = string.Empty;
			}
			catch (Exception e)
			{
				SysUtils.ReportErrorToEventLog(e);
			}
		}

		/// <summary>
		/// Gets the file path.
		/// </summary>
		public string Path { get; private set; }
	}
}

using System;
using MFilesAPI;

namespace SolviVio
{
	/// <summary>
	/// Supports basic license management for VAF applications, through a common interface.
	/// </summary>
	public interface IApplicationLicense
		: ICloneable
	{
		
		/// <summary>
		/// Indicates if a license is optional (allows to run app w/o a license).
		/// </summary>
		/// <value>True if a license is optional, False otherwise.</value>
		/// <remarks>Defaults to False, meaning that a license is always required,
		/// app doesn't run if license not installed or not valid.</remarks>
		Boolean LicenseIsOptional
		{
			// This is settable on the license object, so one license can be made optional at run
			// time.
			get;
			set;
		}
		
		/// <summary>
		/// Loads a license for the application. This does NOT validate it.
		/// Use Evaluate for that. This only installs the "key".
		/// </summary>
		/// <param name="license">The license to install.</param>
		/// <param name="vault">Permanent vault of the application.</param>
		/// <param name="evaluateAsync">must be False.</param>
		void Load(string license, Vault vault, bool evaluateAsync);
		
		
		/// <summary>
		/// The installed license's state.
		/// </summary>
		MFApplicationLicenseStatus LicenseStatus
		{
			// Read this only after Evaluate has run, since Load does not validate the license.
			get;
		}
		
		/// <summary>
		/// This provides similar details as license details.
		/// </summary>
		String ToString();
		
		/// <summary>
		/// Evaluates the license.
		/// </summary>
		/// <param name="vault">Permanent vault for the application.</param>
		/// <param name="redo">True to re-evaluate.</param>
		void Evaluate(Vault vault, bool redo);
		
		
		/// <summary>
		/// Returns the content of the license as (reference) type X.
		/// Can only be called is evaluation has been SUCCESSFULLY done.
		/// </summary>
		/// <typeparam name="X">A class type that will contain the license "content".</typeparam>
		/// <returns>An evaluated license content, if any.</returns>
		X Content<X>()
			where X : class;
		
		/// <summary>
		/// Indicates if license content is available.
		/// </summary>
		/// <value>True if license content available, False otherwise.</value>
		Boolean HasContent { get; }
		
		/// <summary>
		/// Optional property, that may be used to get the server license (if evaluation was successful).
		/// </summary>
		LicenseStatus ServerLicense { get; set; }
	}
}

using SolviVio.Common;
using MFilesAPI;

namespace SolviVio
{
	/// <summary>
	/// The main interface for a property method info.
	/// Not used for direct communication between the app framework and the app, that happens through a proxy.
	/// </summary>
	public interface IPropertyMethodInfo
		: IMethodInfoBase
	{
		/// <summary>
		/// Calculates a new value for use when the property is set automatic
		/// by the user interface.
		/// </summary>
		/// <param name="environment">
		/// The current property environment.
		/// </param>
		/// <param name="trace">
		/// Execution trace information, to support a trace log.
		/// </param>
		/// <param name="newValue">
		/// The new value to be used.
		/// </param>
		/// <returns>
		/// Whether a value was available - will be used to call the next rule
		/// in line, if any.
		/// </returns>
		bool GetAutomaticNumber(PropertyEnvironment environment, IExecutionTrace trace, out TypedValue newValue);
		
		/// <summary>
		/// Calculates a new value for use when the property is set automatic.
		/// This is called just after the "regular" set automatic method has
		/// completed its run.
		/// </summary>
		/// <param name="environment">
		/// The current property environment.
		/// </param>
		/// <param name="trace">
		/// Execution trace information, to support a trace log.
		/// </param>
		/// <param name="newValue">
		/// The new value to be used.
		/// </param>
		/// <returns>
		/// Whether a value was available - will be used to call the next rule
		/// in line, if any.
		/// </returns>
		bool GetCustomValue(PropertyEnvironment environment, IExecutionTrace trace, out TypedValue newValue);
		
		/// <summary>
		/// Validates the value for a property.
		/// </summary>
		/// <param name="environment">
		/// The current property environment.
		/// </param>
		/// <param name="trace">
		/// Execution trace information, to support a trace log.
		/// </param>
		/// <param name="validationResult">
		/// The validation result - true if validated, false if not.
		/// </param>
		/// <param name="message">
		/// An explanation of the validation result. The display style
		/// depends on the system configuration.
		/// </param>
		/// <returns>
		/// Whether the value was validated - will be used to call the
		/// next rule in line, if any.
		/// </returns>
		bool Validate(PropertyEnvironment environment, IExecutionTrace trace, out bool validationResult, out string message);
	}
}

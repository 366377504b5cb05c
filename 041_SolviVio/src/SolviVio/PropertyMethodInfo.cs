/*
 * Wraps one reflected method as a typed delegate and runs it as an automatic-numbering,
 * custom-value or validation handler for a property. The constructor binds one of three delegate
 * fields according to the attribute's Type and builds LogString from the bound method's declaring
 * type and name. Each of the three run methods returns false when its delegate is unbound or the
 * attribute does not match the environment, so false means nothing ran. When the handler does run,
 * it is wrapped in before and after trace calls and log entries, and any exception it throws is
 * traced, logged and rethrown.
 */
using SolviVio.Common;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using System;

namespace SolviVio
{
	public class PropertyMethodInfo : IPropertyMethodInfo
	{
		public virtual int Priority { get { return this.attribute.Priority; } }

		public delegate TypedValue AutomaticNumberingMethod(PropertyEnvironment environment);
		public delegate TypedValue CustomValueMethod(PropertyEnvironment environment);
		/// <summary>
		/// A validation handler returns its verdict and passes its explanatory text back through
		/// the out parameter.
		/// </summary>
		public delegate bool ValidationMethod(PropertyEnvironment environment, out string message);

		/// <summary>
		/// At most one of these three fields is set, chosen by attribute.Type in the constructor;
		/// the others stay null, which makes their run methods return false.
		/// </summary>
		protected AutomaticNumberingMethod automaticNumberingMethod;
		protected CustomValueMethod customValueMethod;
		protected ValidationMethod validationMethod;


		private ILogger log = LogManager.GetLogger(typeof(StateTransitionMethodInfo));

		public PropertyMethodInfo(System.Reflection.MethodInfo method, object instance, PropertyAttribute attribute)
		{
			this.attribute = attribute;
			// Delegate.CreateDelegate binds the method to instance and throws if its signature
			// does not fit the chosen delegate type; for any other Type no delegate is bound and
			// LogString stays null.
			switch (attribute.Type)
			{
				case PropertyAttribute.AttributeType.PropertyAutomaticNumbering:
					automaticNumberingMethod = (AutomaticNumberingMethod)Delegate.CreateDelegate(typeof(AutomaticNumberingMethod), instance, method);
					LogString = automaticNumberingMethod.Method.DeclaringType.Name + "." + automaticNumberingMethod.Method.Name;
					break;
				case PropertyAttribute.AttributeType.PropertyCustomValue:
					customValueMethod = (CustomValueMethod)Delegate.CreateDelegate(typeof(CustomValueMethod), instance, method);
					LogString = customValueMethod.Method.DeclaringType.Name + "." + customValueMethod.Method.Name;
					break;
				case PropertyAttribute.AttributeType.PropertyValueValidation:
					validationMethod = (ValidationMethod)Delegate.CreateDelegate(typeof(ValidationMethod), instance, method);
					LogString = validationMethod.Method.DeclaringType.Name + "." + validationMethod.Method.Name;
					break;
				default:
					break;
			}
		}


		protected Common.PropertyAttribute attribute;

		/// <summary>
		/// Gets a string that represents the method in the human readable form.
		/// </summary>
		public  string LogString { get; set; }

		public bool GetAutomaticNumber(PropertyEnvironment environment, IExecutionTrace trace, out TypedValue newValue)
		{
			// newValue is cleared first, so it is null whenever false is returned.
			newValue = null;
			if (automaticNumberingMethod == null)
				return false;
			if (attribute.MatchesEnvironment(environment))
			{
				// mInfo names the method, object version and property definition ID for the trace
				// entries, e.g. definition 1020 gives a string ending in " PropertyDef:1020".
				string mInfo = LogString + " ObjVer:" + environment.ObjVer.ObjVerString() + String.Format(" PropertyDef:{0}", environment.PropertyDefinition.ID);
				try
				{
					if (trace != null)
						trace.TraceBeforePropertyCustomizedAutomaticNumbering(environment.ActivityID.DisplayValue, mInfo);
					this.log?.Trace($"Calculating automatic number. ", $"{environment.ObjVer:l}, {this.attribute.PropertyDefinition:l}, Method:{this.LogString}");
					newValue = this.automaticNumberingMethod(environment);
					
					// A null outcome argument marks success in the after-trace.
					if (trace != null)
						trace.TraceAfterPropertyCustomizedAutomaticNumbering(environment.ActivityID.DisplayValue, mInfo, null);
					log?.Trace($"Calculated automatic number: {newValue}");
					return true;
				}
				
				catch (ScriptCancellationException)
				{
					// Cancellation is traced with a fixed note and logged only at Trace level, not
					// as a warning, and is then rethrown.
					if (trace != null)
						trace.TraceAfterPropertyCustomizedAutomaticNumbering(environment.ActivityID.DisplayValue, mInfo, "Calculation of an automatic number was cancelled.");
					this.log?.Trace($"Calculation of an automatic number was cancelled.");
					throw;
				}
				catch (Exception ex)
				{
					// Any other failure passes its message to the after-trace as the outcome and
					// is logged as a warning before being rethrown, leaving newValue null.
					if (trace != null)
						trace.TraceAfterPropertyCustomizedAutomaticNumbering(environment.ActivityID.DisplayValue, mInfo, ex.Message);
					log?.Warn(ex, $"Automatic number calculation failed. ", $"{environment.ObjVer:l}, {this.attribute.PropertyDefinition:l} Method:{this.LogString}");
					throw;
				}
			}
			else
				return false;
		}
		/// <summary>
		/// Follows the same flow as GetAutomaticNumber, but runs the custom-value delegate and uses
		/// the custom-value trace hooks.
		/// </summary>
		public bool GetCustomValue(PropertyEnvironment environment, IExecutionTrace trace, out TypedValue newValue)
		{
			newValue = null;
			if (customValueMethod == null)
				return false;
			if (attribute.MatchesEnvironment(environment))
			{
				string mInfo = LogString + " ObjVer:" + environment.ObjVer.ObjVerString() + String.Format(" PropertyDef:{0}", environment.PropertyDefinition.ID);
				try
				{
					if (trace != null)
						trace.TraceBeforePropertyCustomValueCalculation(environment.ActivityID.DisplayValue, mInfo);
					this.log?.Trace($"Calculating custom property value. ", $"{environment.ObjVer:l}, {this.attribute.PropertyDefinition:l}, Method:{this.LogString}");
					newValue = this.customValueMethod(environment);
					
					if (trace != null)
						trace.TraceAfterPropertyCustomValueCalculation(environment.ActivityID.DisplayValue, mInfo, null);
					log?.Trace($"Calcuated custom property value: {newValue}");
					return true;
				}
				catch (ScriptCancellationException)
				{
					if (trace != null)
						trace.TraceAfterPropertyCustomValueCalculation(environment.ActivityID.DisplayValue, mInfo, "Calculation of a custom property was cancelled.");
					this.log?.Trace($"Calculation of a custom property was cancelled.");
					throw;
				}
				catch (Exception ex)
				{
					if (trace != null)
						trace.TraceAfterPropertyCustomValueCalculation(environment.ActivityID.DisplayValue, mInfo, ex.Message);
					log?.Warn(ex, $"Calculating custom property value failed. ", $"{environment.ObjVer:l}, {this.attribute.PropertyDefinition:l}, Method:{this.LogString}");
					throw;
				}
			}
			else
				return false;
		}


		/// <summary>
		/// The return value only says whether a validator ran; the verdict is in validationResult
		/// and the validator's text is in message, which start as false and empty.
		/// </summary>
		public bool Validate(PropertyEnvironment environment, IExecutionTrace trace, out bool validationResult, out string message)
		{
			validationResult = false;
			message = "";
			if (validationMethod == null)
				return false;
			if (attribute.MatchesEnvironment(environment))
			{
				string mInfo = LogString + " ObjVer:" + environment.ObjVer.ObjVerString() + String.Format(" PropertyDef:{0}", environment.PropertyDefinition.ID);
				try
				{
					if (trace != null)
						trace.TraceBeforePropertyValueValidation(environment.ActivityID.DisplayValue, mInfo);
					this.log?.Trace($"Validating property value. ", $"{environment.ObjVer:l}, {this.attribute.PropertyDefinition:l}, Method:{this.LogString}");
					validationResult = validationMethod(environment, out message);
					if (trace != null)
						trace.TraceAfterPropertyValueValidation(environment.ActivityID.DisplayValue, mInfo, null);
					log?.Trace($"Validated property value. Valid: {validationResult}");
					return true;
				}
				catch (Exception ex)
				{
					// Unlike the other two methods, Validate has no separate cancellation branch,
					// so every exception, cancellation included, is traced with its message,
					// logged as a warning and rethrown.
					if (trace != null)
						trace.TraceAfterPropertyValueValidation(environment.ActivityID.DisplayValue, mInfo, ex.Message);
					log?.Warn(ex, $"Validating property value failed. ", $"{environment.ObjVer:l}, {this.attribute.PropertyDefinition:l}, Method:{this.LogString}");
					throw;
				}
			}
			else
				return false;
		}
	}
}

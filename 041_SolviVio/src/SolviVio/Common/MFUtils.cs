using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// Helpers shared by the framework: object references as text, server versions, error codes,
	/// licence statuses, reflection and workflow look-ups.
	/// </summary>
	public static class MFUtils
	{
		/// <summary>
		/// Property definitions every class has.
		/// </summary>
		public static readonly int[] DefaultClassPropertyDefs = new[]
		{
			(int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle,
			(int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass
		};

		/// <summary>
		/// The object version as parsable text: "(type-id-version)".
		/// </summary>
		public static string ObjVerString(this ObjVer objVer)
		{
			if (objVer == null)
				return "(null)";
			return $"({objVer.Type}-{objVer.ID}-{objVer.Version})";
		}

		/// <summary>
		/// The object id as parsable text: "(type-id)".
		/// </summary>
		public static string ObjIDString(this ObjID objID)
		{
			if (objID == null)
				return "(null)";
			return $"({objID.Type}-{objID.ID})";
		}

		/// <summary>
		/// Parses the text of <see cref="ObjVerString"/>.
		/// </summary>
		public static ObjVer ParseObjVerString(string objVerString)
		{
			var parts = SplitParts(objVerString, 3);
			var objVer = new ObjVer();
			objVer.SetIDs(parts[0], parts[1], parts[2]);
			return objVer;
		}

		/// <summary>
		/// Parses the text of <see cref="ObjIDString"/>.
		/// </summary>
		public static ObjID ParseObjIDString(string objIDString)
		{
			var parts = SplitParts(objIDString, 2);
			var objID = new ObjID();
			objID.SetIDs(parts[0], parts[1]);
			return objID;
		}

		private static int[] SplitParts(string text, int count)
		{
			var parts = (text ?? "").Trim().TrimStart('(').TrimEnd(')').Split('-');
			if (parts.Length != count)
				throw new FormatException($"\"{text}\" is not in the form ({string.Join("-", Enumerable.Repeat("n", count))}).");
			return parts.Select(p => int.Parse(p.Trim())).ToArray();
		}

		/// <summary>
		/// True when the version is the given one or later; -1 in a part matches any value.
		/// </summary>
		public static bool IsAtleast(this MFilesVersion version, int major, int minor, int build, int patch = 0)
		{
			var actual = new[] { version.Major, version.Minor, version.Build, version.Patch };
			var wanted = new[] { major, minor, build, patch };
			for (int i = 0; i < actual.Length; i++)
			{
				if (actual[i] != wanted[i])
					return actual[i] > wanted[i];
			}
			return true;
		}

		/// <summary>
		/// True when the exception, or one of its inner exceptions, carries the given error code
		/// (for example "0x80070057").
		/// </summary>
		public static bool IsMFilesError(Exception ex, string errorCode)
		{
			for (var e = ex; e != null; e = e.InnerException)
			{
				if (e is COMException com && string.Equals($"0x{com.ErrorCode:X8}", errorCode, StringComparison.OrdinalIgnoreCase))
					return true;
				if (e.Message != null && e.Message.IndexOf(errorCode, StringComparison.OrdinalIgnoreCase) >= 0)
					return true;
			}
			return false;
		}

		/// <summary>
		/// True when the exception tells that an item was not found.
		/// </summary>
		public static bool IsMFilesNotFoundError(Exception ex)
		{
			return IsMFilesError(ex, MFErrorCodes.NotFound1) || IsMFilesError(ex, MFErrorCodes.NotFound2);
		}

		/// <summary>
		/// True when the exception tells that access was denied.
		/// </summary>
		public static bool IsMFilesAccessDeniedError(this Exception ex)
		{
			return IsMFilesError(ex, MFErrorCodes.AccessDenied) || IsMFilesError(ex, MFErrorCodes.AccessDenied2);
		}

		/// <summary>
		/// True for the statuses under which a licensed application may run.
		/// </summary>
		public static bool IsValidLicenseStatus(MFApplicationLicenseStatus status)
		{
			return status == MFApplicationLicenseStatus.MFApplicationLicenseStatusValid
				|| status == MFApplicationLicenseStatus.MFApplicationLicenseStatusTrial
				|| status == MFApplicationLicenseStatus.MFApplicationLicenseStatusGracePeriod;
		}

		/// <summary>
		/// The types of the assembly that can be loaded; types that fail to load are skipped.
		/// </summary>
		public static IEnumerable<Type> GetLoadableTypes(this Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				return e.Types.Where(t => t != null);
			}
			catch (TypeLoadException)
			{
				// Mono can refuse the whole list for one type it cannot load (the Windows event
				// tracing types); the types are then read one by one.
				return assembly.GetModules().SelectMany(GetLoadableTypes).ToList();
			}
		}

		/// <summary>
		/// The types the module defines that can be loaded, read by their metadata tokens.
		/// </summary>
		private static IEnumerable<Type> GetLoadableTypes(System.Reflection.Module module)
		{
			// The first type definition is the module's own "<Module>" type, which GetTypes leaves out.
			for (var row = 2; ; row++)
			{
				Type type = null;
				try
				{
					type = module.ResolveType(0x02000000 | row);
				}
				catch (ArgumentOutOfRangeException)
				{
					// Past the last type definition.
					break;
				}
				catch (TypeLoadException)
				{
				}
				if (type != null)
					yield return type;
			}
		}

		/// <summary>
		/// The text without any white space.
		/// </summary>
		public static string RemoveWhitespace(string text)
		{
			return new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
		}

		/// <summary>
		/// Reads a property of a COM object by name; null when it cannot be read.
		/// </summary>
		public static object TryGetPropertyValueFromComObj(object comObj, string propertyName)
		{
			try
			{
				return comObj?.GetType().InvokeMember(propertyName, BindingFlags.GetProperty, null, comObj, null);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Reads a named value from the named value storage; false when it is not there.
		/// </summary>
		public static bool TryGetTransactionVariable(Vault vault, MFNamedValueType type, string nvsNamespace, string name, out object value)
		{
			value = null;
			try
			{
				var values = vault.NamedValueStorageOperations.GetNamedValues(type, nvsNamespace);
				if (values == null || !values.Contains(name))
					return false;
				value = values[name];
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Returns a vault reference that may be kept and called later. The vault handed in runs
		/// in this process, so it is used as it is.
		/// </summary>
		public static Vault ConvertToLocalVault(Vault vault, bool prepareForPersisting)
		{
			return vault;
		}

		/// <summary>
		/// The first state of the workflow, or -1 if it has none.
		/// </summary>
		public static int GetFirstWorkflowState(Vault vault, int workflowID)
		{
			var workflow = vault.WorkflowOperations.GetWorkflowAdmin(workflowID);
			foreach (StateAdmin state in workflow.States)
				return state.ID;
			return -1;
		}

		/// <summary>
		/// The workflow the state belongs to, or -1 if none holds it.
		/// </summary>
		public static int GetWorkflowIDByState(Vault vault, int stateID)
		{
			foreach (WorkflowAdmin workflow in vault.WorkflowOperations.GetWorkflowsAdmin())
			{
				foreach (StateAdmin state in workflow.States)
				{
					if (state.ID == stateID)
						return workflow.Workflow.ID;
				}
			}
			return -1;
		}
	}
}

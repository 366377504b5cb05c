/*
 * Implements IGlobalContextManager by forwarding each call unchanged to NLog's
 * GlobalDiagnosticsContext, adding no state or checks of its own.
 */
using System;
using System.Collections.Generic;
using NLog;
namespace SolviVio.Configuration.Logging.NLog
{
	/// <summary>
	/// Thin pass-through to NLog's process-wide GlobalDiagnosticsContext; values set here are
	/// visible to every thread.
	/// </summary>
	internal class NLogGlobalLogContextManager : IGlobalContextManager
	{
		/// <summary>
		/// Clearing removes every global value at once, for all threads, not just the caller's.
		/// </summary>
		public void Clear()
		{
			GlobalDiagnosticsContext.Clear();
		}

		public bool Contains(string name)
		{
			return GlobalDiagnosticsContext.Contains(name);
		}

		public string Get(string name)
		{
			// Get returns the stored value converted to a string; GetObject below returns it as
			// stored.
			return GlobalDiagnosticsContext.Get(name);
		}

		public object GetObject(string name)
		{
			return GlobalDiagnosticsContext.GetObject(name);
		}

		public ICollection<string> GetNames()
		{
			return GlobalDiagnosticsContext.GetNames();
		}

		public void Remove(string name)
		{
			GlobalDiagnosticsContext.Remove(name);
		}

		public void Set(string name, object value)
		{
			// Setting an existing name replaces its value process-wide.
			GlobalDiagnosticsContext.Set(name, value);
		}
	}
}

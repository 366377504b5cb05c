/*
 * Keeps named values in NLog's ScopeContext for the current async flow. Each Set returns an
 * IDisposable that removes the pushed values when disposed; TryGet and GetAll read what is
 * currently in scope.
 */
using System;
using System.Collections.Generic;
using NLog;

namespace SolviVio.Configuration.Logging.NLog
{
	internal class NLogThreadContextManager : IThreadContextManager
	{
		public IDisposable Set(string name, object value)
		{
			return ScopeContext.PushProperty(name, value);
		}

		public IDisposable Set(IReadOnlyCollection<KeyValuePair<string, object>> values)
		{
			return ScopeContext.PushProperties(values);
		}

		public bool TryGet(string name, out object value)
		{
			return ScopeContext.TryGetProperty(name, out value);
		}

		public IEnumerable<KeyValuePair<string, object>> GetAll()
		{
			return ScopeContext.GetAllProperties();
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CyviRel.AuthenticationProviders;
using CyviRel.AuthenticationProviders.AuthenticationBridges;

namespace Auth.Tests
{
	static class Support
	{
		public static StringDictionary Dict(params string[] keyValues)
		{
			var d = new StringDictionary();
			// A trailing key without a value is dropped.
			for (int i = 0; i + 1 < keyValues.Length; i += 2)
				d[keyValues[i]] = keyValues[i + 1];
			return d;
		}

		public static AuthenticationBridge Load(string name)
		{
			var bridge = new AuthenticationBridge();
			bridge.Load(name);
			return bridge;
		}

		public static string RepositoryRoot()
		{
			var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			// Walks up from the build output to the folder holding the solution; if no parent
			// holds it, dir ends as null.
			while (dir != null && !File.Exists(Path.Combine(dir.FullName, "CyviRel.sln")))
				dir = dir.Parent;
			return dir.FullName;
		}

		/// <summary>Starts the LDAP test directory (stubs/Ldap/start.sh; it does nothing when already running).</summary>
		public static void StartLdap()
		{
			var start = new ProcessStartInfo("bash", "stubs/Ldap/start.sh") { WorkingDirectory = RepositoryRoot(), UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			using (var p = Process.Start(start))
			{
				// Reading the output to the end before waiting keeps a full pipe from blocking the
				// script.
				p.StandardOutput.ReadToEnd();
				p.WaitForExit();
			}
		}

		/// <summary>Plays the user of the next modal dialog on this thread: runs answer on it once it is shown.</summary>
		public static T WithDialogAnswer<T>(Action<Form> answer, Func<T> show)
		{
			EventHandler idle = null;
			idle = (s, e) =>
			{
				// Idle fires repeatedly; until a modal form is open, nothing is done.
				var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
				if (form == null)
					return;
				// Unhooking before answering makes the answer run only once.
				Application.Idle -= idle;
				answer(form);
			};
			Application.Idle += idle;
			// The finally unhooks the handler even when no dialog ever appeared.
			try { return show(); }
			finally { Application.Idle -= idle; }
		}
	}

	/// <summary>The server's callback to web handlers: validates with the provider's server role, as the host does.</summary>
	class RecordingServer : IServerCommunication
	{
		private readonly IServerAuthentication server;
		private readonly IStringDictionary configuration;
		public RecordingServer(IServerAuthentication server, IStringDictionary configuration) { this.server = server; this.configuration = configuration; }
		public List<AuthenticationResult> Results { get; } = new List<AuthenticationResult>();
		public AuthenticationResult Authenticate(System.Web.HttpContext httpContext, IStringDictionary authdata, string attempt) => Authenticate(httpContext, authdata, attempt, null);
		public AuthenticationResult Authenticate(System.Web.HttpContext httpContext, IStringDictionary authdata, string attempt, string redirectUrl)
		{
			// Each call validates with the configuration given at construction and keeps the
			// result for the test to inspect.
			var result = new AuthenticationResult(attempt, server.Validate(authdata, configuration));
			Results.Add(result);
			return result;
		}
	}
}

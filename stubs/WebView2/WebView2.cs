// Stands in for the WebView2 control and its core objects (Microsoft.Web.WebView2.Core / .WinForms).
// Pages are fetched over HTTP; each redirect is a new navigation that raises NavigationStarting
// (which may cancel it), and the final page raises NavigationCompleted on the control's thread.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
	public class CoreWebView2EnvironmentOptions
	{
		public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
		{
			AdditionalBrowserArguments = additionalBrowserArguments;
			Language = language;
			AllowSingleSignOnUsingOSPrimaryAccount = allowSingleSignOnUsingOSPrimaryAccount;
		}
		public string AdditionalBrowserArguments { get; set; }
		public string Language { get; set; }
		public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
	}

	public class CoreWebView2Environment
	{
		/// <summary>Cookies are kept per environment, as a browser profile keeps them.</summary>
		internal CookieContainer Cookies { get; } = new CookieContainer();
		public string UserDataFolder { get; private set; }

		/// <summary>
		/// The browser folder and options are ignored in this stub, where the real environment
		/// applies them to the browser it starts.
		/// </summary>
		public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
		{
			return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
		}
	}

	public enum CoreWebView2WebErrorStatus
	{
		Unknown = 0,
		ConnectionAborted = 9,
		CannotConnect = 12,
		HostNameNotResolved = 13,
		OperationCanceled = 14,
	}

	public class CoreWebView2InitializationCompletedEventArgs : EventArgs
	{
		public CoreWebView2InitializationCompletedEventArgs(Exception exception) { InitializationException = exception; }
		public bool IsSuccess => InitializationException == null;
		public Exception InitializationException { get; }
	}

	public class CoreWebView2NavigationStartingEventArgs : EventArgs
	{
		public CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
		public string Uri { get; }
		public bool Cancel { get; set; }
	}

	public class CoreWebView2NavigationCompletedEventArgs : EventArgs
	{
		public CoreWebView2NavigationCompletedEventArgs(bool isSuccess, int httpStatusCode, CoreWebView2WebErrorStatus status)
		{
			IsSuccess = isSuccess; HttpStatusCode = httpStatusCode; WebErrorStatus = status;
		}
		public bool IsSuccess { get; }
		public int HttpStatusCode { get; }
		public CoreWebView2WebErrorStatus WebErrorStatus { get; }
	}

	public class CoreWebView2
	{
		private readonly Microsoft.Web.WebView2.WinForms.WebView2 owner;
		private readonly HttpClient client;
		private CancellationTokenSource navigation;

		internal CoreWebView2(Microsoft.Web.WebView2.WinForms.WebView2 owner, CoreWebView2Environment environment)
		{
			this.owner = owner;
			client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = environment.Cookies, UseCookies = true });
			Source = "about:blank";
		}

		public string Source { get; private set; }

		/// <summary>The text of the last page loaded.</summary>
		public string DocumentText { get; private set; }

		public void Navigate(string uri)
		{
			Stop();
			var cts = navigation = new CancellationTokenSource();
			Task.Run(() => Run(uri, cts.Token));
		}

		public void Stop()
		{
			navigation?.Cancel();
		}

		private async Task Run(string uri, CancellationToken token)
		{
			for (int hop = 0; hop < 20 && !token.IsCancellationRequested; hop++)
			{
				var starting = new CoreWebView2NavigationStartingEventArgs(uri);
				owner.OnUiThread(() => owner.RaiseNavigationStarting(starting));
				if (starting.Cancel || token.IsCancellationRequested)
					return;
				HttpResponseMessage response;
				try
				{
					response = await client.GetAsync(uri, token).ConfigureAwait(false);
				}
				catch (Exception)
				{
					if (token.IsCancellationRequested)
						return;
					// Any request failure is reported as CannotConnect in this stub, where the
					// real control gives a status for the cause, such as HostNameNotResolved.
					var failed = new CoreWebView2NavigationCompletedEventArgs(false, 0, CoreWebView2WebErrorStatus.CannotConnect);
					owner.OnUiThread(() => owner.RaiseNavigationCompleted(failed));
					return;
				}
				var code = (int)response.StatusCode;
				if (code >= 300 && code < 400 && response.Headers.Location != null)
				{
					uri = new Uri(new Uri(uri), response.Headers.Location).AbsoluteUri;
					continue;
				}
				var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				var completed = new CoreWebView2NavigationCompletedEventArgs(response.IsSuccessStatusCode, code, CoreWebView2WebErrorStatus.Unknown);
				var finalUri = uri;
				owner.OnUiThread(() => { Source = finalUri; DocumentText = text; owner.RaiseNavigationCompleted(completed); });
				return;
			}
		}
	}
}

namespace Microsoft.Web.WebView2.WinForms
{
	public class CoreWebView2CreationProperties { }

	public class WebView2 : Control, ISupportInitialize
	{
		public CoreWebView2 CoreWebView2 { get; private set; }
		public CoreWebView2CreationProperties CreationProperties { get; set; }
		public Color DefaultBackgroundColor { get; set; }
		public double ZoomFactor { get; set; } = 1;
		/// <summary>
		/// Read-only in this stub; the real WinForms control's Source can also be set, and setting
		/// it navigates.
		/// </summary>
		public Uri Source => CoreWebView2 == null ? null : new Uri(CoreWebView2.Source);

		public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
		public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
		public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

		public void BeginInit() { }
		public void EndInit() { }

		/// <summary>
		/// Initialization completes through the message loop of the control's thread once its
		/// window exists, as the real control's does.
		/// </summary>
		public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
		{
			CoreWebView2 = new CoreWebView2(this, environment ?? new CoreWebView2Environment());
			var done = new TaskCompletionSource<bool>();
			MethodInvoker complete = () =>
			{
				CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(null));
				done.TrySetResult(true);
			};
			if (IsHandleCreated)
				BeginInvoke(complete);
			else
			{
				EventHandler created = null;
				created = (s, e) => { HandleCreated -= created; BeginInvoke(complete); };
				HandleCreated += created;
			}
			return done.Task;
		}

		public void Stop() => CoreWebView2?.Stop();

		internal void OnUiThread(Action action)
		{
			if (IsDisposed || !IsHandleCreated)
				return;
			try
			{
				Invoke((MethodInvoker)(() => { if (!IsDisposed) action(); }));
			}
			catch (ObjectDisposedException) { }
			catch (InvalidOperationException) { }
		}

		internal void RaiseNavigationStarting(CoreWebView2NavigationStartingEventArgs e) => NavigationStarting?.Invoke(this, e);
		internal void RaiseNavigationCompleted(CoreWebView2NavigationCompletedEventArgs e) => NavigationCompleted?.Invoke(this, e);
	}
}

using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Auth.Tests
{
	public class BasicDialogTests
	{
		/// <summary>
		/// Controls are looked up by name, so renaming them in the dialog breaks these tests.
		/// </summary>
		private static void Fill(Form form, string user, string password)
		{
			form.Controls.Find("usernameTextBox", true).Single().Text = user;
			form.Controls.Find("passwordTextBox", true).Single().Text = password;
			((Button)form.Controls.Find("okButton", true).Single()).PerformClick();
		}

		[Fact]
		public void TheDialogReturnsTheUserNameAndPasswordTyped()
		{
			var client = Support.Load("CyviRel.AuthenticationProviders.Basic").ClientRole;
			string title = null;
			bool cancelled = true;
			// The extension name must appear in the dialog title.
			var result = Support.WithDialogAnswer(f => { title = f.Text; Fill(f, "alice", "s3cret"); },
				() => client.Authenticate(Support.Dict(), Support.Dict("extensionName", "Vault sign-in", "UICulture", "fi-FI"), out cancelled));
			Assert.False(cancelled);
			Assert.Equal("alice", result["username"]);
			Assert.Equal("s3cret", result["password"]);
			Assert.Contains("Vault sign-in", title);
		}

		[Fact]
		public void CancelReturnsNothingAndRestoresTheUICulture()
		{
			var client = Support.Load("CyviRel.AuthenticationProviders.Basic").ClientRole;
			// Authenticate changes the UI culture for the dialog and must restore the thread's
			// culture even when the dialog is cancelled.
			var before = System.Threading.Thread.CurrentThread.CurrentUICulture;
			bool cancelled = false;
			var result = Support.WithDialogAnswer(f => ((Button)f.Controls.Find("cancelButton", true).Single()).PerformClick(),
				() => client.Authenticate(Support.Dict(), Support.Dict("UICulture", "de-DE"), out cancelled));
			Assert.True(cancelled);
			// Cancelling gives an empty result and sets cancelled to true.
			Assert.Equal(0, result.Count);
			Assert.Equal(before, System.Threading.Thread.CurrentThread.CurrentUICulture);
		}

		[Fact]
		public void ASettingThatIsNotABooleanFailsBeforeAnyDialog()
		{
			var client = Support.Load("CyviRel.AuthenticationProviders.Basic").ClientRole;
			// A showInTaskbar value that is not a boolean must throw before any dialog is shown,
			// so no dialog answer is set up here.
			Assert.Throws<System.FormatException>(() => client.Authenticate(Support.Dict(), Support.Dict("showInTaskbar", "yes"), out _));
		}
	}
}

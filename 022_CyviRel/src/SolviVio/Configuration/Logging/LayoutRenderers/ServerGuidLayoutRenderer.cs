using System;
using System.Text;
using MFilesAPI;
using NLog;
using NLog.LayoutRenderers;
using SolviVio.Configuration.Logging.ExtensionMethods;

namespace SolviVio.Configuration.Logging.LayoutRenderers
{
	/// <summary>
	/// Renders current M-Files server's guid.
	/// </summary>
	[LayoutRenderer("server-guid")]
	public class ServerGuidLayoutRenderer
		: VaultLayoutRendererBase
	{
		/// <inheritdoc />
		protected override void Append(StringBuilder builder, LogEventInfo logEvent)
		{
			// Renders nothing until Initialize has found a current server attachment with a
			// parseable ID.
			if (ServerGuid.HasValue)
				builder.Append(ServerGuid.Value.ToString("D"));
		}

		/// <summary>
		/// The current server's guid if a vault has been initialized as the context.
		/// </summary>
		protected static Guid? ServerGuid { get; set; }

		/// <inheritdoc />
		public override void Initialize(Vault vault)
		{
			// Cleared first so that a null vault or an unparseable ID removes the value left by an
			// earlier vault.
			ServerGuid = null;
			var serverGuidString = vault?.GetVaultServerAttachments()
				?.GetCurrent()
				?.ServerID;
			if (Guid.TryParse(serverGuidString, out var serverGuid))
				ServerGuid = serverGuid;
		}
	}
}

using MFilesAPI;
using NLog;
using NLog.LayoutRenderers;
using System.Linq;
using System.Text;

namespace SolviVio.Configuration.Logging.LayoutRenderers
{
	/// <summary>
	/// Renders vault name, if available as the M-Files logging context has it.
	/// </summary>
	[LayoutRenderer("vault-name")]
	public class VaultNameLayoutRenderer
		: VaultLayoutRendererBase
	{
		/// <inheritdoc />
		protected override void Append(StringBuilder builder, LogEventInfo logEvent)
		{
			var vaultName = VaultName;
			// A null or whitespace-only name renders nothing.
			if (!string.IsNullOrWhiteSpace(vaultName))
			{
				builder.Append(vaultName);
			}
		}

		/// <summary>
		/// The current vault's name if a vault has been initialized as the context.
		/// </summary>
		/// <returns></returns>
		protected static string VaultName { get; set; }

		/// <inheritdoc />
		public override void Initialize(Vault vault)
		{
			// Static field, so every renderer instance reports the last vault passed to
			// Initialize; a null vault clears it.
			VaultName = vault?.Name;
		}
	}
}

using System;
using System.Text;
using MFilesAPI;
using NLog;
using NLog.LayoutRenderers;

namespace SolviVio.Configuration.Logging.LayoutRenderers
{
	/// <summary>
	/// Renders vault GUID, if available as the M-Files logging context has it.
	/// </summary>
	[LayoutRenderer("vault-guid")]
	public class VaultGuidLayoutRenderer
		: VaultLayoutRendererBase
	{
		/// <inheritdoc />
		protected override void Append(StringBuilder builder, LogEventInfo logEvent)
		{
			// Renders nothing until Initialize has parsed a vault GUID.
			if (VaultGuid.HasValue)
				builder.Append(VaultGuid.Value.ToString("D"));
		}

		/// <summary>
		/// The current Vault's guid if a vault has been initialized as the context.
		/// </summary>
		protected static Guid? VaultGuid { get; set; }

		/// <inheritdoc />
		public override void Initialize(Vault vault)
		{
			// Cleared first so that a failed parse does not leave the previous vault's GUID in
			// place.
			VaultGuid = null;
			if (Guid.TryParse(vault?.GetGUID(), out var vaultGuid))
				VaultGuid = vaultGuid;
		}
	}
}

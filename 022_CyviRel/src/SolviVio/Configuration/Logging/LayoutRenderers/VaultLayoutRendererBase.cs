using MFilesAPI;
using NLog.LayoutRenderers;

namespace SolviVio.Configuration.Logging.LayoutRenderers
{
	/// <summary>
	/// Base class for layout renderers that need a vault to operate.
	/// </summary>
	public abstract class VaultLayoutRendererBase
		: LayoutRenderer
	{
		/// <summary>
		/// Initializes the value of the layout renderer with the vault and/or the server instance in the context of M-Files, when available.
		/// </summary>
		/// <param name="vault"></param>
		public abstract void Initialize(Vault vault);
	}
}

using System.Collections.Generic;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// The vault application the server installs the network folder connector with: it runs the
	/// connector as its one service.
	/// </summary>
	public class NetworkFolderApplication : VaultApplication
	{
		private readonly List<IService> services = new List<IService>();

		public override IEnumerable<IService> Services => this.services;

		protected override void CreateServices( IOperationContext operationContext )
		{
			this.services.Clear();
			this.services.Add( new NetworkFolderConnector( operationContext, this ) );
		}
	}
}

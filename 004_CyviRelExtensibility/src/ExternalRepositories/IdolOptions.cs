namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Options for any version of IDOL configuration.
	/// </summary>
	public abstract class IdolOptions : System.MarshalByRefObject
	{
		/// <summary>
		/// Version of the IDOL configuration, if not defined, version 10 is assumed.
		/// </summary>
		/// <remarks>
		/// Since the connector is controlling the search engine, the information of
		/// what version it is above are just informational.
		/// </remarks>
		public virtual IdolVersion Version => IdolVersion.V10;

		/// <summary>
		/// Hostname of the IDOL server we are connecting to.
		/// </summary>
		public abstract string Hostname { get; }

		/// <summary>
		/// IDOL index name given in the IDOLINSTANCENAME param of
		/// IDOL's startup.cfg which can be different from the
		/// connector ID.
		///
		///  If the parameter is set, the value will be used instead
		///  of the connector ID when integrating with an IDOL server.
		///  This allows the connector to set up a different
		///  environment configuration parameters from the IDOL index
		///  name that the search engine is using.
		///
		///  If the parameter is left empty, the connector ID must
		///  exactly match the IDOL index name.
		/// </summary>
		public abstract string IndexNameOverride { get; }

		/// <summary>
		/// IDOL's indexing port of the index that we are indexing to.
		/// </summary>
		public abstract ushort ServerIndexingPort { get; }

		/// <summary>
		/// IDOL's ACI port of the main index that we are querying with.
		/// </summary>
		public abstract ushort ServerAciPort { get; }

		/// <summary>
		/// IDOL's distributed indexing port when distributed indexing might be used.
		/// </summary>
		/// <remarks>Even if the installation has a distributed IDOL configuration.</remarks>
		public abstract ushort DistributedIndexingPort { get; }

		/// <summary>
		/// IDOL's distributed ACI port. Must be <see cref="DistributedAciPortForDah"/> for V10 and above
		/// and <see cref="DistributedAciPortForDih"/> for V9 and below.
		/// </summary>
		public abstract ushort DistributedAciPort { get; }

		/// <summary>
		/// Default distributed ACI port for V10 and above DAH.
		/// </summary>
		public virtual ushort DistributedAciPortForDah => 19000;

		/// <summary>
		/// Default distributed ACI port for V9 and below DIH.
		/// </summary>
		public virtual ushort DistributedAciPortForDih => 19100;

		/// <summary>
		/// Supplementary options for the IDOL search engine.
		/// </summary>
		public abstract SupplementaryIdolOptions SupplementaryOptions { get; }
	}
}

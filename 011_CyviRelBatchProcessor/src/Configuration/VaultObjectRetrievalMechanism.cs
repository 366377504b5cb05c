namespace CyviRel.BatchProcessor.Configuration
{
    /// <summary>
    /// The method of retrieval for objects to be analysed from the vault.
    /// </summary>
    public enum VaultObjectRetrievalMechanism
    {
        /// <summary>
        /// Use the repository crawler tool in the M-Files SDK
        /// </summary>
        RepositoryCrawler,

        /// <summary>
        /// Use Search Operations
        /// </summary>
        SearchOperations,
    }
}

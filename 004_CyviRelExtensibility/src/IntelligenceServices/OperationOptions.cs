namespace CyviRel.Extensibility.IntelligenceServices
{
    using System;

    /// <summary>
	/// Options for operations.
	/// </summary>
    [Serializable]
    public class OperationOptions
    {
        /// <summary>
        /// Timeout of the operation.
        /// </summary>
        public uint TimeoutInMs { get; set; }
    }

}

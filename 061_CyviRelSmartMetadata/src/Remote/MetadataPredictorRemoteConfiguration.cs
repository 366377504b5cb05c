using System.Collections.Generic;

namespace CyviRel.SmartMetadata.Remote
{
    /// <summary>
    /// Configuration class for storing configuration information loaded from configuration file for predicting remote services
    /// </summary>
    internal class MetadataPredictorRemoteConfiguration
    {
        /// <summary>
        /// True if connection is being done with grpc, otherwise with http
        /// </summary>
        public bool UseGrpc { get; set; }

        /// <summary>
        /// True if authentication tokens should be verified
        /// </summary>
        public bool VerifyTokens { get; set; }

        /// <summary>
        /// Contains the endpoint where remote metadata predictor service is located, without the protocol part
        /// </summary>
        public string Endpoint { get; set; }
        /// <summary>
        /// Contains the port where remote metadata predictor service is listening.
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// Contains the secret api key required for predicting
        /// </summary>
        public string ApiKey { get; set; }
        /// <summary>
        /// Contains the vault guid required for communcation with the remote prediction service
        /// </summary>
        public string VaultGuid { get; set; }

        /// <summary>
        /// The unit is not stated here.
        /// </summary>
        public uint HttpTimeout { get; set; }

        public string KeyName { get; set; }

        /// <summary>
        /// Passed as acceptedFileExtensions when building requests; null lets every extension
        /// through.
        /// </summary>
        public ICollection<string> AcceptedFileExtensions { get; set; }
        public string KeyServer { get; set; }
        public string KeyTenantId { get; set; }
        public string KeyClientId { get; set; }
        public string KeyClientSecret { get; set; }

        /// <summary>
        /// Compared against detected language confidence; lower values are sent as "un".
        /// </summary>
        public double MinimumRequiredConfidence { get; set; }
    }
}

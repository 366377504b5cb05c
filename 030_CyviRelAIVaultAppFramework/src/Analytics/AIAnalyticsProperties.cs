/*
 * Supplies the property keys attached to analytics events.
 * ExternalConnectorHostAnalyticsService.Initialize fills every key in the Global region for each
 * tracked event, and SetGlobalProperty refuses to overwrite those keys. The keys in the other
 * regions are left for callers to set.
 */
namespace CyviRel.AIVaultAppFramework.Analytics
{
    public static class AIAnalyticsProperties
    {
        #region Global

        public readonly static string ServerVersion = "ServerVer";
        public readonly static string VaultGuid = "Vault";
        public readonly static string VaultApplicationGuid = "VaultApplicationGuid";
        public readonly static string VaultApplicationName = "VaultApplicationName";
        public readonly static string VaultApplicationVersion = "VaultApplicationVersion";
        public readonly static string VaultApplicationPublisher = "VaultApplicationPublisher";

        #endregion

        #region Additional

        public readonly static string UserId = "User";
        public readonly static string LoginAccountUserName = "LoginAccountUserName";
        public readonly static string LoginAccountUserDomain = "LoginAccountUserDomain";
        public readonly static string LoginAccountLicenseType = "LoginAccountLicenseType";
        #endregion

        #region Connector Properties
        /// <summary>
        /// The values for this key are grouped in the nested CommunicationProtocols class.
        /// </summary>
        public readonly static string CommunicationProtocol = "CommunicationProtocol";
        public static class CommunicationProtocols
        {
            public readonly static string Grpc = "gRPC";
            public readonly static string Http = "HTTP";
        }
        #endregion
    }
}

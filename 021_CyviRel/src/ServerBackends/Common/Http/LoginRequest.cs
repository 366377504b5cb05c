/*
 * Carries the credentials and identifiers for a login as plain settable properties, with no
 * validation or behaviour of its own.
 */
namespace CyviRel.ServerBackends.Common.Http
{
    public class LoginRequest
    {

        public string ClientId { get; set; }

        public string Secret { get; set; }

        public string VaultGuid { get; set; }

        public string ApiKey { get; set; }

        public string SerialNumber { get; set; }

        public string CloudManagementApiServerGuid { get; set; }
    }
}

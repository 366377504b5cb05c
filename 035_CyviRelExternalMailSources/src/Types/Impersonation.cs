/*
 * Holds an impersonation type, an account name and an encrypted password as Json.NET maps them;
 * the account and the password bytes default to empty.
 */
using System;
using Newtonsoft.Json;

namespace CyviRel.ExternalMailSources.Types
{
    public class Impersonation
    {
        [JsonProperty("impersonationType")]
        public ImpersonationType Type { get; set; }
        
        [JsonProperty("account")]
        public string Account { get; set; } = "";
        
        [JsonProperty("encryptedPassword")]
        public Bytes EncryptedPassword { get; set; } = new Bytes();

        public Impersonation()
        {
        }

        /// <summary>
        /// Type and Account are copied, but EncryptedPassword is the same Bytes object as the
        /// source's, not a duplicate.
        /// </summary>
        public Impersonation(Impersonation impersonation)
        {
            this.Type = impersonation.Type;
            this.Account = impersonation.Account;
            this.EncryptedPassword = impersonation.EncryptedPassword;
        }
    }
}

/*
 * Decrypts a license string with keys set through write-only properties, choosing a shared-secret
 * or a two-key scheme from the mode fixed at construction. Decode dispatches on that mode to a
 * private method. That method checks that its required keys are set, then calls LicenseHelper and
 * turns a false return into an exception with a localized message. Keys must therefore be assigned
 * before Decode is called.
 */
using CyviRel.Crypto; 
using SolviVio.Configuration.Resources; 
using System; 
using System.Diagnostics; 
using Newtonsoft.Json; 
using Newtonsoft.Json.Linq;

namespace SolviVio.Configuration
{ 
    public class LicenseDecoder : ILicenseDecoder 
    {
        /// <summary>
        /// RsaDualKeyWithFingerprint shares TwoKey's value, so Decode handles both alike.
        /// </summary>
        public enum EncMode { SharedSecret, TwoKey, RsaDualKeyWithFingerprint = TwoKey } 
        private EncMode mode;
        /// <summary>
        /// Leaves mode at its default, SharedSecret, the enum's zero member.
        /// </summary>
        public LicenseDecoder()
        {
        }
        public LicenseDecoder(EncMode encMode)
        {
            mode = encMode;
        }

        /// <summary>
        /// Callers can set keys but not read them back; only this class and subclasses can.
        /// </summary>
        public string MainKey { protected get; set; } 
        public string AltKey { protected get; set; } 
        public string SharedSecret { protected get; set; }

        public string Decode(string input) 
        { 
            if (mode == EncMode.SharedSecret)
            {
                return this.SharedSecretDecode(input); 
            }
            else if (mode == EncMode.TwoKey) 
            { 
                return this.TwoKeyDecode(input);
            }
            else 
            { 
                // Reached only when the mode holds a value cast outside the declared members.
                throw new NotImplementedException();
            } 
        } 
        private string SharedSecretDecode(string input)
        { 
            if (this.MainKey == null || this.SharedSecret == null)
            {
                throw new ArgumentNullException();
            }

            string result;
            if (!LicenseHelper.ReadLicenseSharedSecret(input, this.MainKey, this.SharedSecret, out result))
                throw new Exception(TextResources.LicenseDecodingFailed); return result;
        }

        private string TwoKeyDecode(string input)
        {
            if (this.MainKey == null || this.AltKey == null) 
            {
                throw new ArgumentNullException();
            } 
            string result; 
            // AltKey is passed before MainKey. On failure, result is appended to the warning
            // written to the Windows event log.
            if (!LicenseHelper.ReadLicenseTwoKeys(input, this.AltKey, this.MainKey, out result)) 
            { 
                EventLog.WriteEntry("M-Files", "License reading failed; " + result, EventLogEntryType.Warning); 
                throw new Exception(TextResources.LicenseDecodingFailed);
            }
            return result; 
        }
    } 
}

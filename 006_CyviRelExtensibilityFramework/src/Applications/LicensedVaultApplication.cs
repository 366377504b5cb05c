using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.GroundLink;
using SolviVio.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace CyviRel.Extensibility.Framework.Applications
{
    /// <summary>
    /// Application with license controls.
    /// </summary>
    /// <typeparam name="LicenseType">The license type.</typeparam>
    public abstract class LicensedVaultApplication<LicenseType> : VaultApplication
        , ILicensingSupport<LicenseType>
        , CyviRel.Extensibility.Applications.ILicensedApplication
        where LicenseType : class, IApplicationLicenseContent, new()
    {
        /// <summary>
        /// The license decoder object to use.
        /// </summary>
        private LicenseDecoder licenseDecoder = null;

        /// <summary>
        /// The license code of the most recently tried license candidate.
        /// </summary>
        private string trialLicenseSource;

        /// <summary>
        /// The evaluated license candidate.
        /// </summary>
        private LicenseType trialLicense;

        /// <summary>
        /// The raw license to use.
        /// </summary>
        public string RawLicense { get; set; }

        /// <summary>
        /// Current license object.
        /// </summary>
        public virtual LicenseType License { get; set; } = null;

        /// <summary>
        /// License Decoder to use after decoding.
        /// </summary>
        public virtual ILicenseDecoder Decoder
        {
            get
            {
#pragma warning disable CS0612 // Keep back compat (mechanism to operate without license code); but use default implementation of decoder in terms of keys.
                // The decoder is built lazily once and then reused; the setter ignores assigned
                // values.
                if ( this.licenseDecoder == null )
                {
                    this.licenseDecoder = new LicenseDecoder( LicenseDecoder.EncMode.RsaDualKeyWithFingerprint );

                    this.DecryptionKeys( out string mainKey, out string altKey );
                    this.licenseDecoder.MainKey = mainKey;
                    this.licenseDecoder.AltKey = altKey;
                }
                return this.licenseDecoder;
#pragma warning restore CS0612 // Type or member is obsolete
            }
            set { }
        }

        /// <summary>
        /// Server license status.
        /// </summary>
        public MFilesAPI.LicenseStatus ServerLicense { get; protected set; }

        /// <summary>
        /// Returns the main decoding key (fragment) and the alternative decryption key. The license is a fingerprint match against both; matching on either is a success.
        /// </summary>
        /// <param name="mainKey">The main key to use.</param>
        /// <param name="altKey">The alternate key to use.</param>
        protected virtual void DecryptionKeys( out string mainKey, out string altKey )
        {
            mainKey = LicenseResource.MainPublic;
            altKey = LicenseResource.SecondPrivate;
        }

        /// <summary>
        /// Initializes the License.
        /// </summary>
        protected virtual void InitLicense()
        {
            // A null starting object makes LoadAndEvaluate parse the code anew.
            LicenseType licenseObject = default( LicenseType );
            this.LoadAndEvaluate( ref licenseObject, this.RawLicense );

            this.License = licenseObject;
        }

        /// <summary>
        /// Sets the application license.
        /// </summary>
        /// <param name="license">The license.</param>
        public virtual void SetApplicationLicense( string license )
        {
            this.RawLicense = license;
            LicenseType licenseObject = default( LicenseType );
            this.LoadAndEvaluate( ref licenseObject, this.RawLicense );
            this.License = licenseObject;
        }

        /// <summary>
        /// Returns the application license status.
        /// </summary>
        /// <param name="license">The license to check, if any license is in use.</param>
        /// <returns>Status</returns>
        public virtual MFilesAPI.MFApplicationLicenseStatus GetApplicationLicenseStatus( string license = null )
        {
            // If we have a trial license candidate, check that instead of current license.
            if ( license != null )
                return this.TryNewLicense( license ).LicenseStatus;
            else if ( this.License != null )
                return this.License.LicenseStatus;
            // With no license evaluated and none given, no license is installed.
            return MFilesAPI.MFApplicationLicenseStatus.MFApplicationLicenseStatusNotInstalled;
        }

        /// <summary>
        /// Returns license details in a text form.
        /// </summary>
        /// <param name="license">The license to check, if any license is in use.</param>
        /// <returns>A text form description of the license</returns>
        public virtual string GetApplicationLicenseDetails( string license )
        {
            // If we have a trial license candidate, check that instead of current license.
            if ( license != null )
                return this.TryNewLicense( license ).ToString();
            else if ( this.License != null )
                return this.License.ToString();
            return string.Empty;

        }

        /// <summary>
        /// The build date of the application (or more exactly, the API header for which it was built).
        /// </summary>
        public DateTime ApplicationBuildDate { get; set; }

        private object concurrencyLock = new object();

        /// <summary>
        /// Whether this is a GroundLink proxy.
        /// </summary>
        protected bool? IsGroundLinkProxy { get; set; } = null;

        protected IApplicationLicenseContent TryNewLicense( string license )
        {
            // The evaluation is cached per license string, so repeated checks of the same
            // candidate do not decode again.
            if ( this.trialLicenseSource != license )
            {
                // Discard previous evaluations.
                this.trialLicenseSource = license;
                this.trialLicense = default( LicenseType );
                // Load and evaluate this license.
                this.LoadAndEvaluate( ref this.trialLicense, license );
            }
            return this.trialLicense;
        }

        /// <summary>
        /// Loads and evaluates
        /// </summary>
        /// <param name="licenseObject">The license that was/will be evaluated.</param>
        /// <param name="license">The license code to use.</param>
        protected virtual void LoadAndEvaluate( ref LicenseType licenseObject, string license )
        {
            // The lock serializes evaluation because the trial license fields are shared between
            // requests.
            lock ( this.concurrencyLock )
            {
                var eval = new List<string>();
                var info = new List<string>();
                bool errors = false;

                // An object passed in already filled is only re-checked for conditions, not parsed
                // again.
                if ( licenseObject == null )
                {
                    licenseObject = new LicenseType();

                    // Null or empty codes produce an empty license flagged IsEmpty without raising
                    // errors.
                    if ( string.IsNullOrEmpty( license ) )
                    {
                        licenseObject.IsEmpty = true;
                    }
                    else
                    {
                        try
                        {
                            // Only a decoded license is accepted; without a decoder this throws and the license is refused.
                            var decoded = this.Decoder.Decode(license);

                            licenseObject = this.Deserialize( decoded, true );

                            errors = !licenseObject.IsFormatCorrect(this.ApplicationContext.Guid, ref eval, ref info);

                            licenseObject.IsEmpty = false;
                        }
                        catch ( Exception ex )
                        {
                            // Any decode, parse or format failure yields a fresh license object,
                            // not empty (it reports invalid), with the exception message as info.
                            licenseObject = new LicenseType { IsEmpty = false };
                            info.Add( ex.Message );
                            errors = true;
                        }
                    }
                }

                // Conditions are checked only when the format is valid; a proxy checks without a
                // vault or server license.
                if ( !errors )
                {
                    if ( this.IsGroundLinkProxy == true )
                        licenseObject.IsConditionsOK( null, null, this.ApplicationBuildDate, ref eval, ref info );
                    else
                        licenseObject.IsConditionsOK( this.ApplicationContext.PermanentVault, this.ServerLicense, this.ApplicationBuildDate, ref eval, ref info );
                }

                // A license counts as evaluated only when the server license status is known.
                licenseObject.IsEvaluated = this.ServerLicense != null;
                licenseObject.Errors = eval;
                licenseObject.Infos = info;
                licenseObject.FormatError = errors;
            }
        }

        private LicenseType Deserialize( string json, bool throwOnError )
        {
            try
            {
                return JsonConvert.DeserializeObject<LicenseType>( json );
            }
            catch ( Exception )
            {
                if ( throwOnError )
                    throw;
                return new LicenseType();
            }
        }

        public override void Initialize( IOperationContext operationContext, IApplicationContext applicationContext )
        {
            this.ApplicationContext = applicationContext;

            // Proxy detection runs once; any failure is treated as not being a proxy.
            if ( !this.IsGroundLinkProxy.HasValue )
            {
                try
                {
                    this.IsGroundLinkProxy = operationContext.TransactionVault.ManagementOperations.IsGroundLinkProxy();
                }
                catch ( Exception )
                {
                    this.IsGroundLinkProxy = false;
                }
            }

            // Attempt to query the license status. It can be null when the vault application is specified
            // with the GlobalApplicabilityAttribute, for instance.
            if ( operationContext is CyviRel.Extensibility.GroundLink.IServerLicenseStatusProvider groundLinkLicenseProp
                && groundLinkLicenseProp.GetServerLicenseStatus() != null )
                this.ServerLicense = groundLinkLicenseProp.GetServerLicenseStatus();

            // Fallback if the above does not return anything.
            //  GroundLink proxy does not know how to resolve that for the metadata card anymore; if null,
            //  Return of server license status will be null and the VAF extension method manager will fail.
            //  Possibly affects other configuration queries related to extension methods too.
            if ( this.ServerLicense == null && operationContext.TransactionVault != null )
                this.ServerLicense = operationContext.TransactionVault.GetServerLicenseStatus();

            // An explicitly set raw license takes precedence over the code from the application
            // context.
            if ( this.RawLicense == null )
                this.RawLicense = applicationContext.LicenseCode;

            this.InitLicense();

            // A non-proxy whose license is not valid, in trial or in grace period (none, empty,
            // forged, expired) returns without base initialization, so no services are created.
            if ( this.IsGroundLinkProxy == false &&
                this.License.LicenseStatus != MFilesAPI.MFApplicationLicenseStatus.MFApplicationLicenseStatusValid &&
                this.License.LicenseStatus != MFilesAPI.MFApplicationLicenseStatus.MFApplicationLicenseStatusTrial &&
                this.License.LicenseStatus != MFilesAPI.MFApplicationLicenseStatus.MFApplicationLicenseStatusGracePeriod )
                return;

            base.Initialize( operationContext, applicationContext );
        }
    }
}

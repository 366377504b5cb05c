using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Resources;
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolviVio
{
    /// <summary>
    /// <see cref="LicenseManagerBase{T}"/> provides an easy to use base structure for managing licensing. 
    /// </summary>
    /// <typeparam name="T">Underlying <see cref="IApplicationLicenseContent"/>-compliant object.</typeparam>
    public class LicenseManagerBase<T> : IApplicationLicense, ICloneable
        where T : class, IApplicationLicenseContent
    {
        /// <summary>
        /// <see cref="LicenseManagerBase{T}"/> internal background operation manager.
        /// </summary>
        [Obsolete("This has been deprecated. Additional details can be found here: 'https://developer.example/Frameworks/Vault-Application-Framework/Multi-Server-Mode/'.")]
        protected BackgroundOperationManager bom;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public LicenseManagerBase()
        {
            isEvaluated = isContructed = false;
            Decoder = null;
        }

        /// <summary>
        /// <see cref="LicenseManagerBase{T}"/> constructor takes <paramref name="decoder"/> into use when loading the license.
        /// </summary>
        /// <param name="decoder">License decoder.</param>
        public LicenseManagerBase(ILicenseDecoder decoder)
        {
            isEvaluated = isContructed = false;
            Decoder = decoder;
        }

        /// <summary>
        /// A getter and setter for ApplicationBuildDate.
        /// </summary>
        public DateTime ApplicationBuildDate { get; set; }

        /// <summary>
        /// Create a shallow copy of the <see cref="LicenseManagerBase{T}"/>.
        /// </summary>
        /// <returns>Shallow copy.</returns>
        public virtual object Clone()
        {
            // The copy is made with Activator, so the concrete subclass needs a public
            // parameterless constructor, or the cast yields null and the next line throws.
            var copy = Activator.CreateInstance(this.GetType()) as LicenseManagerBase<T>;
            copy.Decoder = this.Decoder;
            copy.ServerLicense = this.ServerLicense;
            // The decoded content and the raw string are not copied, so the clone has no license
            // until Load is called on it.
            copy.license = null;
            copy.isContructed = copy.isEvaluated = false;
            copy.LicenseIsOptional = this.LicenseIsOptional;

            return copy;
        }

        /// <inheritdoc />
        public virtual bool LicenseIsOptional { get; set; } = false;

        /// <summary>
        /// Load from raw <paramref name="license"/> string and evalute only when <paramref name="evaluateAsync"/> is set to <see cref="false"/>.
        /// </summary>
        /// <param name="license">Raw license string.</param>
        /// <param name="vault">Vault.</param>
        /// <param name="evaluateAsync">Evaluate in background.</param>
        public virtual void Load(string license, Vault vault, bool evaluateAsync)
        {
            // Both flags are cleared so that the next Evaluate decodes and deserializes the new
            // string again, not the earlier content.
            this.isContructed = false;
            this.isEvaluated = false;
            this.rawLicense = license;

            if (evaluateAsync)
            {
                // The background manager is created on first use and then reused for later
                // asynchronous loads.
                if (bom == null)
                    bom = new BackgroundOperationManager("unknown", null);
                var bo = bom.CreateBackgroundOperation("Application license evaluator", (p) =>
                {
                    this.Evaluate(vault, false);
                });

                // The call returns before evaluation finishes, so status read right after an
                // asynchronous load may still be Unknown or NotInstalled.
                bo.RunOnce();
                return;
            }

            this.Evaluate(vault, false);
        }

        /// <summary>
        /// <see cref="LicenseStatus"/> decides the application license status.
        /// </summary>
        public virtual MFApplicationLicenseStatus LicenseStatus
        {
            get
            {
                // The order below sets precedence: a format error wins over a missing license, and
                // a missing license wins over the content's own status.
                if (this.formatError)
                    return MFApplicationLicenseStatus.MFApplicationLicenseStatusFormatError;

                // When the license is optional and empty, status comes from the content if there
                // is any, and otherwise is Unknown.
                if (LicenseIsOptional == false && string.IsNullOrEmpty(this.rawLicense))
                    return MFApplicationLicenseStatus.MFApplicationLicenseStatusNotInstalled;

                if (this.license != null)
                    return this.license.LicenseStatus;

                return MFApplicationLicenseStatus.MFApplicationLicenseStatusUnknown;
            }
        }

        /// <summary>
        /// <see cref="ToString"/> prints the internal state as readable and parseble string.
        /// </summary>
        /// <returns>Parseble string.</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // The not-evaluated line appears whenever decoding and parsing have not succeeded,
            // which includes the format-error case.
            if (!this.isContructed)
                sb.AppendLine(TextResources.LicenseNotEvaluated);

            if (this.errors?.Any() == true)
            {
                this.errors.ForEach(e => sb.AppendLine(e));
                sb.AppendLine();
            }

            if (this.infos?.Any() == true)
            {
                this.infos.ForEach(i => sb.AppendLine(i));
                sb.AppendLine();
            }

            if (!this.formatError && this.HasContent)
            {
                sb.Append(this.AccessContent().ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// <see cref="Evaluate"/> determines the license content based on the server license and other factors.
        ///
        /// Re-evaluation can be forced by setting the paramater redo value as true.
        /// </summary>
        /// <param name="vault">Vault to compare the license against.</param>
        /// <param name="redo">Evaluates the license regardless the evaluated state it's in.</param>
        public virtual void Evaluate(Vault vault, bool redo)
        {
            // The instance itself is locked, so a background evaluation and a direct call never
            // interleave. Any outside lock on the same manager also blocks here.
            lock (this)
            {
                if (this.isEvaluated && !redo)
                    return;

                // Decoding and parsing run once per raw string. After that, redo only re-checks
                // the conditions against the vault and server license.
                if (!this.isContructed)
                {
                    this.errors = new List<string>();
                    this.infos = new List<string>();
                    this.formatError = false;
                    this.license = default(T);

                    // A missing required license returns before any parsing, so the format error
                    // stays false and status reads NotInstalled.
                    if (String.IsNullOrEmpty(this.rawLicense) && this.LicenseIsOptional == false)
                    {
                        this.errors.Add(TextResources.LicenseIsRequiredButMissing);
                        return;
                    }

                    try
                    {
                        // Without a decoder the license cannot be verified; it is refused as a
                        // format error rather than read as plain text.
                        if (this.Decoder == null)
                            throw new InvalidOperationException(TextResources.LicenseDecodingFailed);
                        string decodedLicense = this.Decoder.Decode(this.rawLicense);

                        // Deserialization is asked to rethrow, so bad JSON reaches the catch below
                        // and is recorded as a format error. JSON text of null yields null
                        // content, and the next line then throws into the same catch.
                        this.license = Deserialize(decodedLicense, true);
                        this.formatError = !this.license.IsFormatCorrect(ApplicationDefinition.Guid, ref this.errors, ref this.infos);
                        // Constructed is set even when the format check fails. The later error
                        // return then leaves the license constructed but not evaluated.
                        this.isContructed = true;

                        // Make sure the license is not empty since it parsed correctly.
                        this.license.IsEmpty = false;
                    }
                    catch (Exception ex)
                    {
                        this.infos.Add(ex.Message);
                        this.formatError = true;
                    }

                    if (this.formatError)
                    {
                        this.errors.Add(TextResources.LicenseFormatError);
                        return;
                    }

                }

                // Conditions are checked on every call that gets this far, and each check adds to
                // the same error and info lists.
                this.license.IsConditionsOK(vault, this.ServerLicense, this.ApplicationBuildDate, ref this.errors, ref this.infos);

                // The evaluation counts as final only when both the vault and the server license
                // are known, so a call without them is redone later.
                this.isEvaluated = vault != null && this.ServerLicense != null;
            }
        }

        /// <summary>
        /// Typecasts the license content as <see cref="X"/> as is or returns null.
        /// </summary>
        /// <typeparam name="X">Required return type</typeparam>
        /// <returns>Content as X.</returns>
        public virtual X Content<X>() where X : class
        {
            // A type that does not match gives null rather than an exception.
            return this.license as X;
        }

        /// <summary>
        /// Returns <see cref="true"/> if license doesn't contain any content
        /// or <see cref="false"/> if the license content exists.
        /// </summary>
        public virtual bool HasContent { get { return this.license != null; } }

        /// <summary>
        /// Accesses the license content formatted as <see cref="T"/> <see cref="IApplicationLicenseContent"/> instance.
        /// </summary>
        /// <returns><see cref="T"/> instance.</returns>
        public virtual T AccessContent()
        {
            return this.Content<T>();
        }

        /// <summary>
        /// Returns the internal ServerLicense.
        /// </summary>
        public virtual LicenseStatus ServerLicense { get; set; } = null;

        /// <summary>
        /// Desierializes the license from a json-format string.
        /// </summary>
        /// <param name="json">Json-string</param>
        /// <param name="throwOnError">False to by-pass the validatoin</param>
        /// <returns>Desierialized license</returns>
        private T Deserialize(string json, bool throwOnError)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception)
            {
                // With throwOnError false, a parse failure gives null content rather than an
                // exception.
                if (throwOnError)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Returns the license decoder.
        /// </summary>
        public ILicenseDecoder Decoder { get; set; }

        /// <summary>
        /// A boolean value to measure if a license is constructed
        /// </summary>
        protected bool isContructed = false;

        /// <summary>
        /// A boolean value to measure if a license is evaluated
        /// </summary>
        protected bool isEvaluated = false;

        /// <summary>
        /// A List of errors in <see cref="List"/> -format
        /// </summary>
        private List<string> errors;

        /// <summary>
        /// A List of information in <see cref="List"/> - format.
        /// </summary>
        private List<string> infos;

        /// <summary>
        /// A boolean measuring if there is a format error
        /// </summary>
        private bool formatError = false;

        /// <summary>
        /// Private variable for LicenseManagerBase<T> -class.
        /// </summary>
        private T license = default(T);

        /// <summary>
        /// Private variable for LicenseManagerBase<T> -class.
        /// </summary>
        private string rawLicense = String.Empty;

    }

}

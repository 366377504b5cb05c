using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using SolviVio.Configuration.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Defines the base structure for the license content required by a vault application
    /// </summary>
    /// <seealso cref="SolviVio.Configuration.IApplicationLicenseContent" />
    [Serializable]
    [DataContract]
    public class LicenseContentBase : IApplicationLicenseContent
    {
        /// <summary>
        /// Text value that denotes a date that never expires.
        /// </summary>
        private const string NEVER = "never";

        /// <summary>
        /// Gets or sets the license version.
        /// </summary>
        /// <value>
        /// The license version.
        /// </value>
        [DataMember]
        public virtual int LicenseVersion 
        {
            get
            {
                return licenseVersion;
            }
            set 
            {
                licenseVersion = value;
            }
        }
        private int licenseVersion;

        /// <summary>
        /// Gets or sets the application that the license is assigned to.
        /// </summary>
        /// <value>
        /// The application that the license is assigned to.
        /// </value>
        [DataMember]
        public virtual Guid Application
        {
            get
            {
                return application;
            }
            set
            {
                application = value;
            }
        }
        private Guid application;

        /// <summary>
        /// Gets or sets the description of this license content item.
        /// </summary>
        /// <value>
        /// The description of this license content item.
        /// </value>
        [DataMember(IsRequired = true)]
        public virtual string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }
        private string description;

        /// <summary>
        /// Gets or sets the license serial number.
        /// Note: This is not the same as the M-Files serial number.
        /// </summary>
        /// <value>
        /// The license serial number.
        /// </value>
        [DataMember]
        public virtual string SerialNumber 
        {
            get
            {
                return serialNumber;
            }
            set
            {
                serialNumber = value;
            }
        }
        private string serialNumber;

        /// <summary>
        /// Gets or sets the license recipient.
        /// </summary>
        /// <value>
        /// The license recipient.
        /// </value>
        [DataMember]
        public virtual string LicensedTo 
        {
            get
            {
                return licensedTo;
            }
            set
            {
                licensedTo = value;
            }
        }
        private string licensedTo;

        /// <summary>
        /// Gets or sets the license expire date.
        /// </summary>
        /// <value>
        /// The license expire date.
        /// </value>
        [DataMember]
        public virtual string LicenseExpireDate 
        { 
            get
            {
                // The getter treats any year-9999 date as never-expiring, matching DATETIME_NEVER,
                // so it returns the localized "never" text instead of a formatted date.
                if (this.licenseExpireDateTime.Year == 9999)
                    return TextResources.LicenseExpireNever;
                else
                    return this.licenseExpireDateTime.ToString("dd.MM.yyyy");
            }
            set 
            {
                // Only the exact lowercase text "never", null, empty or whitespace mean no expiry.
                // Any other text must parse as day.month.year, for example "5.3.2025" or
                // "05.03.2025", or ParseExact throws a FormatException.
                if (value == NEVER || string.IsNullOrWhiteSpace(value))
                    this.licenseExpireDateTime = DATETIME_NEVER;
                else
                    this.licenseExpireDateTime = DateTime.ParseExact(value, "d.M.yyyy", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets or sets the maintenance expire date.
        /// </summary>
        /// <value>
        /// The maintenance expire date.
        /// </value>
        [DataMember]
        public virtual string MaintenanceExpireDate 
        {
            get
            {
                // Same rule as LicenseExpireDate: a year-9999 date is shown as the localized
                // "never" text.
                if (this.maintenanceExpireDateTime.Year == 9999)
                    return TextResources.LicenseExpireNever;
                else
                    return this.maintenanceExpireDateTime.ToString("dd.MM.yyyy");
            }
            set 
            {
                // Only the exact lowercase text "never" or a blank value mean no expiry. Other
                // text must be in d.M.yyyy form, or a FormatException is thrown.
                if (value == NEVER || string.IsNullOrWhiteSpace(value))
                    this.maintenanceExpireDateTime = DATETIME_NEVER;
                else
                    this.maintenanceExpireDateTime = DateTime.ParseExact(value, "d.M.yyyy", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets or sets the grace days.
        /// </summary>
        /// <value>
        /// The grace days.
        /// </value>
        [DataMember]
        public virtual int GraceDays 
        {
            get
            {
                return graceDays;
            }
            set
            {
                graceDays = value;
            }
        }
        private int graceDays;

        /// <summary>
        /// Gets or sets the vaults that can see and use this license
        /// </summary>
        /// <value>
        /// The vaults that can see and use this license
        /// </value>
        [DataMember]
        public virtual List<string> Vaults
        {
            get
            {
                return this.vaults;
            }
            set
            {
                this.vaults = value;
            }
        }
        private List<string> vaults;

        /// <summary>
        /// Gets or sets the modules that the license is assigned to.
        /// </summary>
        /// <value>
        /// The modules that the license is assigned to.
        /// </value>
        [DataMember]
        public virtual List<string> Modules
        {
            get
            {
                return this.modules;
            }
            set
            {
                this.modules = value;
            }
        }
        private List<string> modules;

        /// <summary>
        /// Gets or sets UserGroup limits
        /// </summary>
        /// <value>
        /// UserGroup limits
        /// </value>
        [DataMember]
        public virtual List<GroupLenLimit> Groups
        {
            get
            {
                return groups;
            }
            set
            {
                this.groups = value;
            }
        }
        private List<GroupLenLimit> groups;

        /// <summary>
        /// Gets or sets the M-Files serial number that this license is bound to.
        /// (Can still be evaluated during the grace period).
        /// </summary>
        /// <value>
        /// The M-Files serial number that this license is bound to.
        /// </value>
        [DataMember]
        public virtual string MFilesSerialNumber
        {
            get
            {
                return mFilesSerialNumber;
            }
            set
            {
                this.mFilesSerialNumber = value;
            }
        }
        private string mFilesSerialNumber;

        /// <summary>
        /// Gets or sets whether the license is a trial license.
        /// </summary>
        /// <value>
        /// True if the license is a trial license.
        /// </value>
        [DataMember]
        public virtual bool IsTrial
        {
            get
            {
                return this.isTrial;
            }
            set
            {
                this.isTrial = value;
            }
        }
        private bool isTrial;

        /// <summary>
        /// Gets or sets the number of named-user licenses.
        /// -1 for no limit (though this may be limited by the server license).
        /// </summary>
        /// <value>
        /// The number of named-user licenses.
        /// </value>
        [DataMember]
        public virtual int NamedUsers
        {
            get
            {
                return namedUsers;
            }
            set
            {
                this.namedUsers = value;
            }
        }
        private int namedUsers;

        /// <summary>
        /// Gets or sets the number of concurrent-user licenses.
        /// -1 for no limit (though this may be limited by the server license).
        /// </summary>
        /// <value>
        /// The number of concurrent-user licenses.
        /// </value>
        [DataMember]
        public virtual int ConcurrentUsers
        {
            get
            {
                return this.concurrentUsers;
            }
            set
            {
                this.concurrentUsers = value;
            }
        }
        private int concurrentUsers;

        /// <summary>
        /// Gets or sets the number of read-only-user licenses.
        /// -1 for no limit (though this may be limited by the server license).
        /// </summary>
        /// <value>
        /// The number of read-only-user licenses.
        /// </value>
        [DataMember]
        public virtual int ReadOnlyUsers
        {
            get
            {
                return this.readOnlyUsers;
            }
            set
            {
                this.readOnlyUsers = value;
            }
        }
        private int readOnlyUsers;

        /// <summary>
        /// Gets or sets the list of M-Files server version filters (e.g. "8", "10", "10.2", '10.2 SR1').
        /// </summary>
        [DataMember]
        public virtual List<string> ServerVersions
        {
            get
            {
                return this.serverVersions;
            }
            set
            {
                this.serverVersions = value;

            }
        }
        private List<string> serverVersions;

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseContentBase"/> class.
        /// </summary>
        public LicenseContentBase()
            : base()
        {
            // The defaults describe an empty, unrestricted licence: no application binding, no
            // expiry, and -1 for every user count, which means no limit. The list restrictions are
            // null, so their checks are skipped.
            this.licenseVersion = 1;
            this.application = Guid.Empty;
            this.description = string.Empty;
            this.serialNumber = string.Empty;
            this.licensedTo = string.Empty;
            this.mFilesSerialNumber = string.Empty;
            this.namedUsers = -1;
            this.concurrentUsers = -1;
            this.readOnlyUsers = -1;
            this.licenseExpireDateTime = DATETIME_NEVER;
            this.maintenanceExpireDateTime = DATETIME_NEVER;
            this.graceDays = 0;
            this.vaults = this.modules = null;
            this.serverVersions = null;
            this.groups = null;
            this.isValid = false;
            // IsEmpty starts true, so an instance that was never filled in is not valid in
            // IsConditionsOK and reports NotInstalled in LicenseStatus.
            this.IsEmpty = true;
            this.FormatError = false;
            // Errors and Infos start as empty lists so that ToString can call Any on them without
            // null checks.
            this.Errors = new List<string>();
            this.Infos = new List<string>();
        }

        /// <summary>
        /// Gets a value indicating whether this instance is valid.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is valid; otherwise, <c>false</c>.
        /// </value>
        public virtual bool IsValid
        {
            get
            {
                return this.isValid;
            }
            protected set
            {
                this.isValid = value;
            }
        }
        private bool isValid;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is evaluated.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is evaluated; otherwise, <c>false</c>.
        /// </value>
        public bool IsEvaluated 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Gets or sets the errors.
        /// </summary>
        /// <value>
        /// The errors.
        /// </value>
        public List<string> Errors 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Gets or sets the infos.
        /// </summary>
        /// <value>
        /// The infos.
        /// </value>
        public List<string> Infos 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is empty.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is empty; otherwise, <c>false</c>.
        /// </value>
        public bool IsEmpty 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Gets or sets a value indicating whether [format error].
        /// </summary>
        /// <value>
        /// <c>true</c> if [format error]; otherwise, <c>false</c>.
        /// </value>
        public bool FormatError { get; set; }

        /// <summary>
        /// Checks if the format of the license content is correct.
        /// Attributes such as expire dates and application GUID is verified.
        /// </summary>
        /// <param name="appGuid">Application GUID.</param>
        /// <param name="errors">List of errors.</param>
        /// <param name="infos">List of information. (May be null)</param>
        /// <returns></returns>
        public virtual bool IsFormatCorrect(Guid appGuid, ref List<string> errors, ref List<string> infos)
        {
            // A Guid.Empty on either side turns the application check off. A mismatch fails only
            // when both GUIDs are set.
            if (this.Application != Guid.Empty && appGuid != Guid.Empty && this.Application != appGuid)
            {
                // Messages are added only if not already present, so repeated evaluations into the
                // same list do not duplicate them.
                if (false == errors.Contains(TextResources.LicenseIncorrectApplication))
                    errors.Add(TextResources.LicenseIncorrectApplication);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks if everything required for the license is OK
        /// Vault version, permissions, application settings, and so on is evaluate here.
        /// </summary>
        /// <param name="vault">The Vault in which the license should be validated or null, if no vault is connected to yet.</param>
        /// <param name="serverLicenseStatus">The M-Files server License used for checking of possible named/concurrent/read-only user limits.</param>
        /// <param name="applicationDate">Date of the application through which we check if M-Files is updated etc.</param>
        /// <param name="errors">List of errors.</param>
        /// <param name="infos">List of information.</param>
        /// <returns></returns>
        public virtual bool IsConditionsOK(Vault vault, LicenseStatus serverLicenseStatus, DateTime applicationDate, ref List<string> errors, ref List<string> infos)
        {
            // An empty licence is never valid. No date, vault or server check runs for it.
            if (this.IsEmpty)
                this.IsValid = false;
            else
            {
                // IsValid is set true first and finally recomputed from the error list. Errors
                // already in the list passed in by the caller also make the licence invalid.
                this.IsValid = true;
                // inGrace is reset on every evaluation, so a grace state from an earlier call does
                // not carry over.
                this.inGrace = false;

                #region License valid?
                // Maintenance is compared with the application date, not today, so a build dated
                // after maintenance ended is rejected. Equal dates pass.
                if (this.maintenanceExpireDateTime < applicationDate)
                {
                    if (!errors.Contains(TextResources.LicenseMaintenanceHasExpired))
                        errors.Add(TextResources.LicenseMaintenanceHasExpired);
                }

                // Check the license expire
                var now = DateTime.Today;
                // The licence stays usable until its expiry date plus GraceDays. For example, with
                // an expiry of 1.3. and 10 grace days, it fails only after 11.3., and days 2.3. to
                // 11.3. are grace.
                if (this.licenseExpireDateTime + TimeSpan.FromDays(GraceDays) < now
                    && !errors.Contains(TextResources.LicenseHasExpired))
                {
                    errors.Add(TextResources.LicenseHasExpired);
                }
                else if (this.licenseExpireDateTime < now) // In grace period?
                {
                    this.inGrace = true;
                    if (infos != null)
                        infos.Add(TextResources.LicenseInGracePeriod);
                }
                #endregion

                // With no vault connected, the vault, user-group and server-version restrictions
                // are skipped and only the date and server-licence checks apply.
                if (vault != null)
                {
                    var vaultGuid = vault.GetGUID();

                    #region Vault restrictions?
                    // A null or empty vault list means no vault restriction. Otherwise the vault
                    // GUID must match one entry exactly, ignoring case.
                    if (this.Vaults != null && this.Vaults.Any())
                    {
                        if (!this.Vaults.Any((v) => v.Equals(vaultGuid, StringComparison.OrdinalIgnoreCase))
                            && false == errors.Contains(TextResources.LicenseNotAllowedInThisVault))
                            errors.Add(TextResources.LicenseNotAllowedInThisVault);
                    }

                    if (this.Groups != null)
                    {

                        foreach (var group in this.Groups)
                        {
                            // A group alias that does not resolve, giving -1, is silently skipped,
                            // so it imposes no limit.
                            var groupId = vault.UserGroupOperations.GetUserGroupIDByAlias(group.Group);

                            if (groupId != -1)
                            {
                                var userGroup = vault.UserGroupOperations.GetUserGroupAdmin(groupId).UserGroup;

                                // The group's direct member count is compared with Len. A count
                                // equal to Len is still allowed.
                                var members = userGroup.Members.Count;
                                if (members > group.Len)
                                {
                                    // The message includes the group name and limit, so each group
                                    // that is over its limit yields its own error.
                                    if (false == errors.Contains(string.Format(TextResources.LicenseUserGroupTooManyMembers, userGroup.Name, group.Len)))
                                        errors.Add(string.Format(TextResources.LicenseUserGroupTooManyMembers, userGroup.Name, group.Len));
                                }
                            }
                        }
                    }
                    #endregion

                    #region Server version restrictions?

                    // A null or empty version list means any server version is accepted. Otherwise
                    // at least one filter must match.
                    if (this.ServerVersions?.Any() ?? false)
                    {
                        var serverVersion = vault.GetServerVersionOfVault();
                        var matches = this.ServerVersions.Any(f => VersionMatch(serverVersion, f));

                        if (!matches
                            && false == errors.Contains(TextResources.LicenseNotAllowedInThisServerVersion))
                            errors.Add(TextResources.LicenseNotAllowedInThisServerVersion);
                    }
                    #endregion
                }


                #region Current M-Files License Status
                // The server licence checks run only when a status is supplied. Without one, the
                // serial and user-count limits are not evaluated.
                if (serverLicenseStatus != null)
                {
                    ServerLicenseStatusChecks(serverLicenseStatus, ref errors);
                }
                #endregion

                // Every check above only adds errors. This single line decides validity from
                // whether any error exists.
                IsValid = !errors.Any();
            }

            return this.IsValid;
        }

        /// <summary>
        /// Performs checks with the server license status.
        /// </summary>
        /// <param name="serverLicenseStatus">The M-Files server License used for checking of possible named/concurrent/read-only user limits.</param>
        /// <param name="errors">List of errors.</param>
        private void ServerLicenseStatusChecks(dynamic serverLicenseStatus, ref List<string> errors)
        {
            // Server serial number in license?
            if (!string.IsNullOrEmpty(this.MFilesSerialNumber)
                && this.MFilesSerialNumber != serverLicenseStatus.SerialNumber
                && false == errors.Contains(TextResources.LicenseIncorrectServerSerial))
            {
                errors.Add(TextResources.LicenseIncorrectServerSerial);
            }

            // Named user license check
            if (NamedUsers >= 0)
            {
                dynamic maxNameUserLicenses = serverLicenseStatus.NumOfNamedUserLicenses;
                if (NamedUsers < maxNameUserLicenses || maxNameUserLicenses == -1)
                {
                    if (false == errors.Contains(TextResources.LicenseTooManyNamedUsers))
                        errors.Add(TextResources.LicenseTooManyNamedUsers);
                }
            }

            // concurrent user license check
            if (ConcurrentUsers >= 0)
            {
                dynamic maxConcurrentUserLicenses = serverLicenseStatus.NumOfConcurrentUserLicenses;
                if (ConcurrentUsers < maxConcurrentUserLicenses || maxConcurrentUserLicenses == -1)
                {
                    if (false == errors.Contains(TextResources.LicenseTooManyConcurrentUsers))
                        errors.Add(TextResources.LicenseTooManyConcurrentUsers);
                }
            }

            // Read-only user license check
            if (ReadOnlyUsers >= 0)
            {
                dynamic maxReadOnlyUserLicenses = serverLicenseStatus.NumOfReadonlyLicenses;
                if (ReadOnlyUsers < maxReadOnlyUserLicenses || maxReadOnlyUserLicenses == -1)
                {
                    if (false == errors.Contains(TextResources.LicenseTooManyReadOnlyUsers))
                        errors.Add(TextResources.LicenseTooManyReadOnlyUsers);
                }
            }
        }

        /// <summary>
        /// Checks if a version matches a filter.
        /// </summary>
        /// <param name="ver">The version.</param>
        /// <param name="filter">The filter.</param>
        /// <returns>True if matching.</returns>
        private bool VersionMatch(MFilesVersion ver, string filter)
        {
            // The filter is numeric parts only, from major up to major.minor.build.patch. Any text
            // that does not match, such as a service-release suffix, makes the filter match
            // nothing.
            var parse = new Regex(@"^(?<major>[0-9]+)(.(?<minor>[0-9]+)(.(?<build>[0-9]+)(.(?<patch>[0-9]+))?)?)?$").Match(filter);
            if (!parse.Success)
                return false;

            // Each part given in the filter must equal the server's part, and parts left out match
            // anything. For example, the filter "10.2" matches 10.2.x.y but not 10.3.0.0.
            if (parse.Groups["major"].Success && int.Parse(parse.Groups["major"].Value) != ver.Major)
                return false;

            if (parse.Groups["minor"].Success && int.Parse(parse.Groups["minor"].Value) != ver.Minor)
                return false;

            if (parse.Groups["build"].Success && int.Parse(parse.Groups["build"].Value) != ver.Build)
                return false;

            if (parse.Groups["patch"].Success && int.Parse(parse.Groups["patch"].Value) != ver.Patch)
                return false;
            
            return true;
        }

        /// <summary>
        /// An utility method for testing the version of of the installed M-Files.
        /// </summary>
        /// <param name="version">The vault or M-Files version.</param>
        /// <param name="major">Minimum major version (or -1 to omit this check).</param>
        /// <param name="minor">Minimum minor version (or -1 to omit this check).</param>
        /// <param name="build">Minimum build version (or -1 to omit this check).</param>
        /// <param name="patch">Minimum patch version (or -1 to omit this check).</param>
        /// <returns>True if at least the specified version, false if not.</returns>
        [Obsolete("Use the MFUtils.IsAtLeast method instead, as this method required both major and minor have an exact match. (Tracker #148580)")]
        private bool VersionIsAtleast(MFilesAPI.MFilesVersion version, int major, int minor = -1, int build = -1, int patch = -1)
        {
            if (major < 0 || version.Major == major)
            {
                if (minor < 0 || version.Minor == minor)
                {
                    if (build < 0 || version.Build >= build)
                    {
                        if (patch < 0 || version.Patch >= patch)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the M-Files "display" status of this license.
        /// </summary>
        /// <value>
        /// The M-Files "display" status of this license.
        /// </value>
        public virtual MFApplicationLicenseStatus LicenseStatus
        {
            // The order matters. Empty wins over everything, then invalid, then grace, then trial.
            // So an expired trial reports Invalid, and a trial in its grace period reports
            // GracePeriod.
            get
            {
                // Empty licenses (e.g. license block is required, but an .mflic is not supplied).
                if (this.IsEmpty)
                    return MFApplicationLicenseStatus.MFApplicationLicenseStatusNotInstalled;

                // Not valid?
                if (false == this.IsValid)
                    return MFApplicationLicenseStatus.MFApplicationLicenseStatusInvalid;

                // Is in grace period?
                if (this.inGrace)
                    return MFApplicationLicenseStatus.MFApplicationLicenseStatusGracePeriod;

                // Trial?
                if (this.IsTrial)
                    return MFApplicationLicenseStatus.MFApplicationLicenseStatusTrial;

                // Is OK.
                return MFApplicationLicenseStatus.MFApplicationLicenseStatusValid;
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // Errors and infos come first.
            if (this.Errors.Any())
            {
                this.Errors.ForEach((e) => sb.AppendLine(e));
                sb.AppendLine();
            }
            if (this.Infos.Any())
            {
                this.Infos.ForEach((i) => sb.AppendLine(i));
                sb.AppendLine();
            }

            if (this.IsEmpty)
                sb.AppendLine(TextResources.LicenseIsRequiredButMissing);
            else
            {

                // Info about the license.
                if (false == String.IsNullOrWhiteSpace(Description))
                    sb.AppendLine(Description);

                if (false == String.IsNullOrWhiteSpace(this.SerialNumber))
                    sb.AppendLine(String.Format("{0}: {1}", TextResources.LicenseSerialNumber, this.SerialNumber));

                if (false == string.IsNullOrWhiteSpace(LicensedTo))
                    sb.AppendLine(String.Format("{0}: {1}", TextResources.LicenseLicensedTo, LicensedTo));

                // Year-9999 dates mean "never" and are left out of the summary.
                if (licenseExpireDateTime.Year != 9999)
                    sb.AppendLine(String.Format("{0}: {1}", TextResources.LicenseLicenseExpires, LicenseExpireDate));

                if (maintenanceExpireDateTime.Year != 9999)
                    sb.AppendLine(String.Format("{0}: {1}", TextResources.LicenseMaintenanceExpires, MaintenanceExpireDate));

                if (false == string.IsNullOrWhiteSpace(this.MFilesSerialNumber))
                    sb.AppendLine(String.Format("{0}: {1}", TextResources.LicenseServerSerial, this.MFilesSerialNumber));

                // Only the number of allowed vaults is shown, not their GUIDs.
                if (Vaults != null && Vaults.Any())
                    sb.AppendLine(String.Format(TextResources.LicenseRestrictedToVaults, Vaults.Count));

                sb.AppendLine();
                // A value of -1 means no limit, so the line is left out. A value of 0 is still
                // shown.
                if (NamedUsers > -1)
                    sb.AppendLine(String.Format("{0}: {1}", TextResources.LicenseNumberNamedUsers, this.NamedUsers));
                if (ConcurrentUsers > -1)
                    sb.AppendLine(String.Format("{0}: {1}", TextResources.LicenseNumberConcurrent, this.ConcurrentUsers));
                if (ReadOnlyUsers > -1)
                    sb.AppendLine(String.Format("{0}: {1}", TextResources.LicenseNumberReadOnly, this.ReadOnlyUsers));

            }
            return sb.ToString();
        }

        /// <summary>
        /// The license expire date time
        /// </summary>
        protected DateTime licenseExpireDateTime;
        /// <summary>
        /// The maintenance expire date time
        /// </summary>
        protected DateTime maintenanceExpireDateTime;
        /// <summary>
        /// The in grace
        /// </summary>
        protected bool inGrace;
        /// <summary>
        /// Datetime that corresponds to "never".
        /// </summary>
        private static readonly DateTime DATETIME_NEVER = new DateTime(9999, 1, 1);
    }
}

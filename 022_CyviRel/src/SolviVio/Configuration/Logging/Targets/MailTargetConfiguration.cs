/*
 * Describes an email log target as serializable settings and turns them into an NLog MailTarget.
 * Editor attributes on each property decide where it is shown: most of it only while Enabled is
 * true, and the SMTP fields depending on UseLocalPickupFolder. AsNLogTarget copies the settings
 * into a new MailTarget on each call and puts defaults in place of null sections.
 * GetValidationFindings first passes on the base findings, then adds errors for a blank sender or
 * for no usable recipient. The nested classes hold the SMTP, address, credential and formatting
 * settings, and the conditional-requirement rules that mirror the editor's visibility expressions.
 */
using SolviVio.Configuration.Logging.NLog.Resources;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Serialization;
using System.Text;

namespace SolviVio.Configuration.Logging.Targets
{

	/// <summary>
	/// Target configuration for writing logs to an email address (for example using SMTP).
	/// </summary>
	/// <remarks>
	/// This configuration class aims to support close-to 100% of the available settings in NLog's <see cref="Target"/> classes.
	/// The inheritance structure is broken because we don't want to breach compatibility with already released VAF versions.
	/// http://nlog-project.org/documentation/v4.3.10/html/T_NLog_Targets_MailTarget.htm
	/// </remarks>
	[DataContract]
	[NLog.Resources.UsesNLogResourceManager]
	public class MailTargetConfiguration
		: NLogLogTargetConfigurationBase
	{

		/// <summary>
		/// Smtp's field initializer has already made an instance; the constructor runs after it and
		/// replaces it with another new one. Advanced is assigned through the setter, which writes
		/// base.Advanced, so the getter's cast reads back this AdvancedConfiguration.
		/// </summary>
		public MailTargetConfiguration()
		{
			Smtp = new SmtpConfiguration();
			Advanced = new AdvancedConfiguration();
		}

		/// <summary>
		/// Serves as the editor default, as part of the help text, and as the fallback in
		/// AsNLogTarget when Subject is null; ${application-name} is left as an NLog layout
		/// placeholder to be rendered.
		/// </summary>
		internal const string DefaultSubject = "Log event from ${application-name}";

		/// <summary>
		/// Fallback body layout handed to UnescapeNewLinesAndTabs; AdvancedConfiguration.Layout
		/// repeats the same literal rather than using this constant, so the two must be changed
		/// together.
		/// </summary>
		internal const string DefaultLayout = "${message}${newline}";
		public override string TypeName => "Mail";

		/// <summary>
		/// Email address to send the email from
		/// </summary>
		[DataMember(Order = 1001)]
		[JsonConfEditor(Label = "$$NLog_Targets_Mail_From_Label"
			, HelpText = "$$NLog_Targets_Mail_From_HelpText"
			, Hidden = true
			, ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
		public EmailAddress From { get; set; }

		/// <summary>
		/// Subject / title of the email
		/// </summary>
		[DataMember(Order = 1000)]
		[JsonConfEditor(DefaultValue = DefaultSubject
			, Label = "$$NLog_Targets_Mail_Subject_Label"
			, HelpText = "$$NLog_Targets_Mail_Subject_HelpText"
				+ "\n\n$$DefaultValue_Label" + DefaultSubject
				+ "\n\n$$NLog_LayoutRenderers_HelpText"
			, Hidden = true
			, ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
		public string Subject { get; set; } = DefaultSubject;

		/// <summary>
		/// Email address to send the email to
		/// </summary>
		[DataMember(Order = 1002)]
		[JsonConfEditor(Label = "$$NLog_Targets_Mail_To_Label"
			, HelpText = "$$NLog_Targets_Mail_To_HelpText"
			, ChildName = "$$NLog_Targets_Mail_EmailAddress_ChildName"
			, Hidden = true
			, ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
		public List<EmailAddress> To { get; set; } = new List<EmailAddress>();

		/// <summary>
		/// Email address to add in the CC (Carbon Copy) field  
		/// </summary>
		[DataMember(Order = 1003)]
		[JsonConfEditor(Label = "$$NLog_Targets_Mail_CC_Label"
			, HelpText = "$$NLog_Targets_Mail_CC_HelpText"
			, ChildName = "$$NLog_Targets_Mail_EmailAddress_ChildName"
			, Hidden = true
			, ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
		public List<EmailAddress> CC { get; set; } = new List<EmailAddress>();

		/// <summary>
		/// Email address to add in the BCC (Blind Carbon Copy) field 
		/// </summary>
		[DataMember(Order = 1004)]
		[JsonConfEditor(Label = "$$NLog_Targets_Mail_BCC_Label"
			, HelpText = "$$NLog_Targets_Mail_BCC_HelpText"
			, ChildName = "$$NLog_Targets_Mail_EmailAddress_ChildName"
			, Hidden = true
			, ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
		public List<EmailAddress> BCC { get; set; } = new List<EmailAddress>();

		/// <summary>
		/// SMTP configuration (underlying mechanism for sending out emails)
		/// </summary>
		[DataMember(Order = 1005)]
		[JsonConfEditor(Label = "$$NLog_Targets_Mail_Smtp_Label"
			, HelpText = "$$NLog_Targets_Mail_Smtp_HelpText")]
		[Validation.RequireWhen(true, typeof(RequireWhenMailTargetEnabled))]
		public SmtpConfiguration Smtp { get; set; } = new SmtpConfiguration();

		/// <summary>
		/// Hides the base Advanced property with new so the editor and serializer see the
		/// mail-specific type; Order int.MaxValue puts it after every other member, and only system
		/// admins may view or change it.
		/// </summary>
		[DataMember(Order = int.MaxValue)]
		[JsonConfEditor(Label = "$$CyviRel_VaultApplications_Logging_Advanced_Label"
			, HelpText = "$$CyviRel_VaultApplications_Logging_Advanced_HelpText"
			, Hidden = true
			, ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
			, ViewBy = SecurityAttribute.UserLevel.SystemAdmin)]
		public new AdvancedConfiguration Advanced
		{
			// The as cast yields null when the base holds some other AdvancedConfiguration type,
			// which is why AsNLogTarget reads it with ?. everywhere except the guarded encoding
			// lookup.
			get => base.Advanced as AdvancedConfiguration;
			set => base.Advanced = value;
		}

		/// <summary>
		/// Builds a fresh MailTarget; recipient lists are joined with semicolons, for example To
		/// holding addresses a and b gives "a;b", and a null list gives an empty string, while a
		/// null Address inside a list joins as an empty segment.
		/// </summary>
		public override global::NLog.Targets.Target AsNLogTarget()
		{

			// UTF-8 stays in place unless the configured name resolves: GetEncoding throws on an
			// unknown or null name, and a null Advanced throws on the property read, and the catch
			// swallows all of these.
			Encoding encoding = Encoding.UTF8;
			try
			{
				encoding = Encoding.GetEncoding(Advanced.Encoding);
			}
			catch
			{
				// ignored
			}

			// In DeliveryMethod, ?? binds tighter than ?:, so a null Smtp counts as false and
			// selects Network; a null Smtp also gives no SSL, no authentication and port 587,
			// although a new SmtpConfiguration defaults to SSL on.
			return new MailTarget
			{
				AddNewLines = Advanced?.AddNewLinesBetweenMessages ?? false,
				Bcc = string.Join(";", BCC?.Select(a => a.Address) ?? new string[0]),
				Body = UnescapeNewLinesAndTabs(Advanced?.Layout, DefaultLayout),
				CC = string.Join(";", CC?.Select(a => a.Address) ?? new string[0]),
				DeliveryMethod = (Smtp?.UseLocalPickupFolder ?? false ? SmtpDeliveryMethod.SpecifiedPickupDirectory : SmtpDeliveryMethod.Network),
				EnableSsl = Smtp?.UseEncryptedConnection ?? false,
				Encoding = encoding,
				Footer = Advanced?.Footer,
				From = From?.Address,
				Header = Advanced?.Header,
				Html = Advanced?.Html ?? false,
				Name = Name,
				PickupDirectoryLocation = Smtp?.LocalPickupFolder,
				ReplaceNewlineWithBrTagInHtml = Advanced?.ReplaceNewlineWithBrTagInHtml ?? false,
				SmtpAuthentication = Smtp?.AuthenticationMode ?? SmtpAuthenticationMode.None,
				SmtpPassword = Smtp?.Credentials?.Password,
				SmtpPort = Smtp?.Port ?? SmtpConfiguration.DefaultPort,
				SmtpServer = Smtp?.ServerAddress,
				SmtpUserName = Smtp?.Credentials?.AccountName,
				Subject = Subject ?? DefaultSubject,
				To = string.Join(";", To?.Select(a => a.Address) ?? new string[0]),
			};

		}

		/// <summary>
		/// Lazy iterator: nothing is checked until the result is enumerated, and a null from the
		/// base is read as no findings.
		/// </summary>
		public override IEnumerable<ValidationFinding> GetValidationFindings()
		{
			
			foreach(ValidationFinding finding in base.GetValidationFindings() ?? new ValidationFinding[0])
				yield return finding;

			// Errors when From is null or its Address is null, empty or whitespace; the finding is
			// keyed by the type's full name plus ".From".
			if (string.IsNullOrWhiteSpace(From?.Address))
				yield return new ValidationFinding(ValidationFindingType.Error
					, (GetType().FullName + ".From")
					, Exceptions.CyviRel_VaultApplications_Logging_Targets_Mail_FromAddressNotPopulated);

			// Errors only when To, CC and BCC all hold zero non-blank addresses, with a null list
			// counting as zero; for example, empty To and CC plus one non-blank BCC address raises
			// no error.
			if (((To?.Count(a => !string.IsNullOrWhiteSpace(a.Address)) ?? 0) == 0) &&
				((CC?.Count(a => !string.IsNullOrWhiteSpace(a.Address)) ?? 0) == 0) &&
				((BCC?.Count(a => !string.IsNullOrWhiteSpace(a.Address)) ?? 0) == 0))
				yield return new ValidationFinding(ValidationFindingType.Error
					, (GetType().FullName ?? "")
					, Exceptions.CyviRel_VaultApplications_Logging_Targets_Mail_NoAddressesSpecified);
		}

		/// <summary>
		/// Attached to Smtp: IsRequired is true only for a MailTargetConfiguration whose Enabled is
		/// true, and null or any other object gives false. JsPath is the same expression the
		/// ShowWhen settings above use.
		/// </summary>
		public class RequireWhenMailTargetEnabled
			: Validation.IConditionalRequirement
		{
			public string Description => "Enabled = Yes";
			public string JsPath => ".parent._children{.key == 'Enabled' && .value == true }";
			public bool IsRequired(object conf) =>
				(conf as MailTargetConfiguration)?.Enabled ?? false;
		}

		[DataContract]
		[NLog.Resources.UsesNLogResourceManager]
		public class SmtpConfiguration
		{

			/// <summary>
			/// Evaluated from a property inside Smtp: it climbs two levels to the target settings
			/// and is true when Enabled is true and Smtp, its UseLocalPickupFolder, or that value
			/// being false shows network delivery. The C# IsRequired check tests only
			/// UseLocalPickupFolder.
			/// </summary>
			public const string MailDeliveredByNetworkJsPath = (".parent.parent"
				+ "{"
				+ " ._children{ .key == 'Enabled' }.value === true"
				+ " && "
				+ "( "
				+ "!._children{ .key == 'Smtp' }.value"
				+ " || !._children{ .key == 'Smtp' }._children{ .key == 'UseLocalPickupFolder' }.value"
				+ " || ._children{ .key == 'Smtp' }._children{ .key == 'UseLocalPickupFolder' }.value === false "
				+ " ) "
				+ "}");

			/// <summary>
			/// Looks at siblings within Smtp and matches only when UseLocalPickupFolder is strictly
			/// true.
			/// </summary>
			public const string MailDeliveredByPickupFolderJsPath = ".parent._children{ .key == 'UseLocalPickupFolder' && .value === true }";

			/// <summary>
			/// Backing field so the Port setter can reject out-of-range values; starts at
			/// DefaultPort.
			/// </summary>
			private int port = DefaultPort;

			/// <summary>
			/// Authentication mode used when connecting to the SMTP server.
			/// </summary>
			[DataMember]
			[JsonConfEditor(Label = "$$NLog_Targets_Mail_Smtp_AuthenticationMode_Label"
				, HelpText = "$$NLog_Targets_Mail_Smtp_AuthenticationMode_HelpText"
				, DefaultValue = SmtpAuthenticationMode.None
				, HideWhen = ".parent._children{ .key == 'UseLocalPickupFolder' && .value === true }")]
			public SmtpAuthenticationMode AuthenticationMode { get; set; } = SmtpAuthenticationMode.None;

			/// <summary>
			/// Basic-authentication credentials to use when connecting to the SMTP server (not encrypted and should be used with caution).
			/// </summary>
			[DataMember]
			[JsonConfEditor(Label = "$$NLog_Targets_Mail_Smtp_Credentials_Label"
				, HelpText = "$$NLog_Targets_Mail_Smtp_Credentials_HelpText"
				, Hidden = true
				, ShowWhen = (".parent{"
					+ " ._children{.key == 'AuthenticationMode' && .value == 'Basic' }"
					+ " && "
					+ "( !._children{ .key == 'UseLocalPickupFolder' }.value || ._children{.key == 'UseLocalPickupFolder' }.value === false )"
					+ " }"))]
			public Credentials Credentials { get; set; } = new Credentials();

			/// <summary>
			/// Folder where messages are placed for delivery when <see cref="UseLocalPickupFolder"/> is true.
			/// </summary>
			[DataMember]
			[JsonConfEditor(Label = "$$NLog_Targets_Mail_Smtp_LocalPickupFolder_Label"
				, HelpText = "$$NLog_Targets_Mail_Smtp_LocalPickupFolder_HelpText")]
			[Validation.RequireWhen(true, typeof(RequireWhenMailDeliveredByPickupFolder))]
			[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator
				, ViewBy = SecurityAttribute.UserLevel.SystemAdministrator)]
			public string LocalPickupFolder { get; set; }

			/// <summary>
			/// Address of the SMTP server.
			/// </summary>
			[DataMember]
			[JsonConfEditor(Label = "$$NLog_Targets_Mail_Smtp_ServerAddress_Label"
				, HelpText = "$$NLog_Targets_Mail_Smtp_ServerAddress_HelpText")]
			[Validation.RequireWhen(true, typeof(RequireWhenMailDeliveredByNetwork))]
			public string ServerAddress { get; set; }

			/// <summary>
			/// Standard ports used for SMTP include 25, 587, 465, and 2525.
			/// Many hosting providers and cloud infrastructure providers block outgoing SMTP traffic on port 25 to prevent spam.
			/// http://nlog-project.org/documentation/v4.3.10/html/P_NLog_Targets_MailTarget_SmtpPort.htm
			/// </summary>
			public const int DefaultPort = 587;

			/// <summary>
			/// Port number that SMTP Server is listening to.
			/// </summary>
			[DataMember]
			[JsonConfIntegerEditor(Label = "$$NLog_Targets_Mail_Smtp_Port_Label"
				, HelpText = "$$NLog_Targets_Mail_Smtp_Port_HelpText"
				, DefaultValue = DefaultPort
				, Min = 1
				, Max = System.Net.IPEndPoint.MaxPort
				, HideWhen = ".parent._children{ .key == 'UseLocalPickupFolder' && .value === true }")]
			public int Port
			{
				get => port;
				set
				{
					// Accepts 1 through IPEndPoint.MaxPort (65535), the same range the editor's
					// Min and Max enforce; for example 465 is stored, while 0 or 70000 throws.
					if (value <= 0 || value > System.Net.IPEndPoint.MaxPort)
						throw new ArgumentOutOfRangeException("value");
					port = value;
				}
			}

			/// <summary>
			/// Value indicating whether messages are placed in a local pickup folder instead of being sent over the network.
			/// </summary>
			[DataMember]
			[JsonConfEditor(DefaultValue = false
				, Label = "$$NLog_Targets_Mail_Smtp_UseLocalPickupFolder_Label"
				, HelpText = "$$NLog_Targets_Mail_Smtp_UseLocalPickupFolder_HelpText")]
			[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator
				, ViewBy = SecurityAttribute.UserLevel.SystemAdministrator)]
			public bool UseLocalPickupFolder { get; set; } = false;

			/// <summary>
			/// Value indicating whether to use SSL for secured connection to the SMTP server.
			/// </summary>
			[DataMember]
			[JsonConfEditor(Label = "$$NLog_Targets_Mail_Smtp_UseEncryptedConnection_Label"
				, HelpText = "$$NLog_Targets_Mail_Smtpn_UseEncryptedConnection_HelpText"
				, DefaultValue = true
				, HideWhen = ".parent._children{ .key == 'UseLocalPickupFolder' && .value === true }")]
			public bool UseEncryptedConnection { get; set; } = true;

			/// <summary>
			/// Attached to ServerAddress; because the test is != true, a conf that is null or not
			/// an SmtpConfiguration counts as network delivery and makes the field required.
			/// </summary>
			public class RequireWhenMailDeliveredByNetwork
				: Validation.IConditionalRequirement
			{
				public string Description => "Use Local Pickup Folder = No";
				public string JsPath => MailDeliveredByNetworkJsPath;
				public bool IsRequired(object conf) =>
					(conf as SmtpConfiguration)?.UseLocalPickupFolder != true;
			}

			/// <summary>
			/// Attached to LocalPickupFolder; the == true test makes the field required only for an
			/// SmtpConfiguration that has pickup delivery switched on, so null or other objects
			/// give false.
			/// </summary>
			public class RequireWhenMailDeliveredByPickupFolder
				: Validation.IConditionalRequirement
			{
				public string Description => "Use Local Pickup Folder = Yes";
				public string JsPath => MailDeliveredByPickupFolderJsPath;
				public bool IsRequired(object conf) =>
					(conf as SmtpConfiguration)?.UseLocalPickupFolder == true;
			}

		}

		/// <summary>
		/// Only Address reaches the MailTarget; DisplayName is used solely as the item's name in
		/// the editor list through NameMember.
		/// </summary>
		[DataContract]
		[JsonConfEditor(NameMember = nameof(DisplayName))]
		[NLog.Resources.UsesNLogResourceManager]
		public class EmailAddress
		{

			/// <summary>
			/// Leaves Address and DisplayName null, which GetValidationFindings treats as blank.
			/// </summary>
			public EmailAddress()
			{
			}

			public EmailAddress(string address)
				: this()
			{
				// Rejects null, empty or whitespace addresses; the format of the address is not
				// checked.
				if (string.IsNullOrWhiteSpace(address))
					throw new ArgumentException("The email address cannot be null or whitespace", nameof(address));
				Address = address;
			}

			public EmailAddress(string address, string displayName)
				: this(address)
			{
				// The display name is stored as given, null included.
				DisplayName = displayName;
			}

			[DataMember]
			[JsonConfEditor(Label = "$$NLog_Targets_Mail_EmailAddress_Address_Label"
				, HelpText = "$$NLog_Targets_Mail_EmailAddress_Address_HelpText")]
			public string Address { get; set; }

			[DataMember]
			[JsonConfEditor(Label = "$$NLog_Targets_Mail_EmailAddress_DisplayName_Label"
				, HelpText = "$$NLog_Targets_Mail_EmailAddress_DisplayName_HelpText")]
			public string DisplayName { get; set; }

		}

		/// <summary>
		/// The editor shows these only for Basic authentication without pickup delivery, but
		/// AsNLogTarget passes AccountName and Password to the MailTarget whatever the mode is.
		/// </summary>
		[DataContract]
		[NLog.Resources.UsesNLogResourceManager]
		public class Credentials
		{

			[DataMember(Order = 0)]
			[JsonConfEditor(Label = "$$NLog_Targets_Mail_Credentials_AccountName_Label"
				, HelpText = "$$NLog_Targets_Mail_Credentials_AccountName_HelpText")]
			public string AccountName { get; set; }

			[DataMember(Order = 1)]
			[JsonConfEditor(Label = "$$NLog_Targets_Mail_Credentials_Password_Label"
				, HelpText = "$$NLog_Targets_Mail_Credentials_Password_HelpText")]
			[Security(IsPassword = true)]
			public string Password { get; set; }

		}

		/// <summary>
		/// Mail-specific formatting settings, each copied into the MailTarget by AsNLogTarget.
		/// </summary>
		[DataContract]
		[NLog.Resources.UsesNLogResourceManager]
		public class AdvancedConfiguration
			: NLogLogTargetConfigurationBase.AdvancedConfiguration
		{

			/// <summary>
			/// Becomes the mail body after UnescapeNewLinesAndTabs, with DefaultLayout as its
			/// fallback.
			/// </summary>
			[DataMember(Order = 0)]
			[JsonConfEditor(DefaultValue = "${message}${newline}"
				, Label = "$$NLog_Targets_Mail_Layout_Label"
				, HelpText = "$$NLog_Targets_Mail_Layout_Helptext"
				+ "\n\n$$DefaultValue_Label${message}${newline}"
				+ "\n\n$$NLog_LayoutRenderers_HelpText")]
			[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
				, ViewBy = SecurityAttribute.UserLevel.SystemAdmin)]
			public string Layout { get; set; } = "${message}${newline}";

			[DataMember(Order = 1)]
			[JsonConfEditor(DefaultValue = false
				, Label = "$$NLog_Targets_Mail_Html_Label"
				, HelpText = "$$NLog_Targets_Mail_Html_HelpText")]
			[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
				, ViewBy = SecurityAttribute.UserLevel.SystemAdmin)]
			public bool Html { get; set; } = false;

			/// <summary>
			/// The editor shows this only while Html is true, yet AsNLogTarget passes it on
			/// regardless of Html.
			/// </summary>
			[DataMember(Order = 2)]
			[JsonConfEditor(DefaultValue = false
				, Label = "$$NLog_Targets_Mail_ReplaceNewlineWithBrTagInHtml_Label"
				, HelpText = "$$NLog_Targets_Mail_ReplaceNewlineWithBrTagInHtml_HelpText"
				, Hidden = true
				, ShowWhen = ".parent._children{ .key == 'Html' && .value === true }")]
			[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
				, ViewBy = SecurityAttribute.UserLevel.SystemAdmin)]
			public bool ReplaceNewlineWithBrTagInHtml { get; set; } = false;

			/// <summary>
			/// The name is resolved with Encoding.GetEncoding in AsNLogTarget, and a name that does
			/// not resolve falls back to UTF-8; the choices come from the options provider.
			/// </summary>
			[DataMember(Order = 3)]
			[ValueOptions(typeof(NLog.Configuration.TextEncodingOptionProvider))]
			[JsonConfEditor(TypeEditor = "options",
					DefaultValue = "UTF-8",
					Label = "$$NLog_Targets_Mail_Encoding_Label",
					HelpText = "$$NLog_Targets_Mail_Encoding_HelpText")]
			[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
				, ViewBy = SecurityAttribute.UserLevel.SystemAdmin)]
			public string Encoding { get; set; } = "UTF-8";

			[DataMember(Order = 4)]
			[MultilineTextEditor(Label = "$$NLog_Targets_Mail_Header_Label"
				, HelpText = "$$NLog_Targets_Mail_Header_HelpText")]
			[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
				, ViewBy = SecurityAttribute.UserLevel.SystemAdmin)]
			public string Header { get; set; }

			/// <summary>
			/// Passed unchanged to MailTarget.Footer; null leaves no footer set, and Header above
			/// is handled the same way.
			/// </summary>
			[DataMember(Order = 5)]
			[MultilineTextEditor(Label = "$$NLog_Targets_Mail_Footer_Label"
		, HelpText = "$$NLog_Targets_Mail_Footer_HelpText")]
			[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
				, ViewBy = SecurityAttribute.UserLevel.SystemAdmin)]
			public string Footer { get; set; }

			/// <summary>
			/// Marked Hidden with no ShowWhen, unlike the other hidden settings, but it is still
			/// serialized and passed to MailTarget.AddNewLines.
			/// </summary>
			[DataMember(Order = 6)]
			[JsonConfEditor(DefaultValue = false
				, Label = "$$NLog_Targets_Mail_AddNewLinesBetweenMessages_Label"
				, HelpText = "$$NLog_Targets_Mail_AddNewLinesBetweenMessages_HelpText"
				, Hidden = true)]
			[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
				, ViewBy = SecurityAttribute.UserLevel.SystemAdmin)]
			public bool AddNewLinesBetweenMessages { get; set; } = false;

		}

	}

}

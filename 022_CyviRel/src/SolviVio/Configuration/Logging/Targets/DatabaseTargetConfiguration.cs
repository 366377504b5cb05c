using SolviVio.Configuration.Logging.NLog.Resources;
using NLog.Layouts;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using SolviVio.Configuration.Logging.ExtensionMethods;

namespace SolviVio.Configuration.Logging.Targets
{
	/// <summary>
	/// Contains configuration for the database target.
	/// </summary>
	[DataContract]
	[UsesNLogResourceManager]
	public class DatabaseTargetConfiguration : NLogLogTargetConfigurationBase
	{
		/// <summary>
		/// The editor shows user name and password only when the target is enabled and the
		/// authentication type is unset or UsernameAndPassword, so an unset value matches the
		/// property's default.
		/// </summary>
		internal const string ShowOnlyWhenUsernameAndPassword = ".parent{ ._children{ .key == 'AuthenticationType' && (!.value || .value == 'UsernameAndPassword') } && ._children{.key == 'Enabled' && .value == true } }";

		/// <summary>
		/// Gets the target's name.
		/// </summary>
		public override string TypeName => "Database";

		/// <summary>
		/// Gets or sets the target host.
		/// </summary>
		[DataMember(Order = 1000)]
		[JsonConfEditor(Label = "$$NLog_Targets_DatabaseTarget_DBHost_Label",
			HelpText = "$$NLog_Targets_DatabaseTarget_DBHost_HelpText",
			IsRequired = true,
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
		public string Host { get; set; }

		/// <summary>
		/// Gets or sets the database name.
		/// </summary>
		[DataMember(Order = 1001)]
		[JsonConfEditor(Label = "$$NLog_Targets_DatabaseTarget_DBDatabase_Label",
			HelpText = "$$NLog_Targets_DatabaseTarget_DBDatabase_HelpText",
			IsRequired = true,
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
		public string Database { get; set; }

		/// <summary>
		/// Gets or sets the authentication type.
		/// </summary>
		[DataMember(Order = 1002)]
		[JsonConfEditor(Label = "$$NLog_Targets_DatabaseTarget_AuthenticationType_Label",
			HelpText = "$$NLog_Targets_DatabaseTarget_AuthenticationType_HelpText",
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }",
			DefaultValue = AuthenticationType.UsernameAndPassword)]
		public AuthenticationType AuthenticationType { get; set; } = AuthenticationType.UsernameAndPassword;

		/// <summary>
		/// The database user name in <see cref="AuthenticationType.UsernameAndPassword"/>.
		/// </summary>
		[DataMember(Order = 1003)]
		[JsonConfEditor(Label = "$$NLog_Targets_DatabaseTarget_DBUserName_Label",
			HelpText = "$$NLog_Targets_DatabaseTarget_DBUserName_HelpText",
			Hidden = true,
			ShowWhen = ShowOnlyWhenUsernameAndPassword)]
		public string UserName { get; set; }

		/// <summary>
		/// The database password in <see cref="AuthenticationType.UsernameAndPassword"/>.
		/// </summary>
		[DataMember(Order = 1004)]
		[Security(IsPassword = true,
			ChangeBy = SecurityAttribute.UserLevel.VaultAdmin,
			ViewBy = SecurityAttribute.UserLevel.VaultAdmin)]
		[JsonConfEditor(Label = "$$NLog_Targets_DatabaseTarget_DBPassword_Label",
			HelpText = "$$NLog_Targets_DatabaseTarget_DBPassword_HelpText",
			Hidden = true,
			ShowWhen = ShowOnlyWhenUsernameAndPassword
			)]
		public string Password { get; set; }

		/// <summary>
		/// Gets or sets the date base command text, e.g. the INSERT command.
		/// </summary>
		[DataMember(Order = 1005)]
		[JsonConfEditor(Label = "$$NLog_Targets_DatabaseTarget_CommandText_Label",
			HelpText = "$$NLog_Targets_DatabaseTarget_CommandText_HelpText",
			IsRequired = true,
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
		public string CommandText { get; set; }

		/// <summary>
		/// Gets or sets the parameters.
		/// </summary>
		[DataMember(Order = 1006)]
		[JsonConfEditor(Label = "$$NLog_Targets_DatabaseTarget_Parameters_Label",
			HelpText = "$$NLog_Targets_DatabaseTarget_Parameters_HelpText",
			ChildName = "$$NLog_DatabaseTarget_Parameters_ChildName",
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
		public IList<DatabaseTargetParameter> Parameters { get; set; } = new List<DatabaseTargetParameter>();

		/// <summary>
		/// The advanced configuration settings
		/// </summary>
		[DataMember(Order = int.MaxValue)]
		[JsonConfEditor(Label = "$$CyviRel_VaultApplications_Logging_Advanced_Label",
			HelpText = "$$CyviRel_VaultApplications_Logging_Advanced_HelpText",
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin,
			ViewBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public new AdvancedConfiguration Advanced
		{
			// The "as" cast returns null if the base holds some other advanced type; AsNLogTarget
			// and GetCommandType would then throw on dereference.
			get => base.Advanced as AdvancedConfiguration;
			set => base.Advanced = value;
		}

		/// <summary>
		/// Creates a new instance of the <see cref="DatabaseTargetConfiguration"/> type.
		/// </summary> 
		public DatabaseTargetConfiguration()
		{
			// The constructor sets the derived advanced type so KeepConnectionOpen and CommandType
			// can be read without a null check.
			this.Advanced = new AdvancedConfiguration();
		}

		/// <summary>
		/// Creates an NLog target from the target configuration.
		/// </summary>
		/// <returns>Returns the NLog target.</returns>
		public override Target AsNLogTarget()
		{
			// GetConnectionString and GetCommandType throw NotSupportedException on an unknown
			// enum value, so building the target fails rather than producing a half-set target.
			var target = new DatabaseTarget()
			{
				Name = this.Name,
				ConnectionString = this.GetConnectionString(),
				CommandText = this.CommandText,
				CommandType = this.GetCommandType(),
				KeepConnection = this.Advanced.KeepConnectionOpen
			};

			// A null Parameters list or a null entry throws here, although validation tolerates
			// both.
			foreach (var parameter in this.Parameters)
				target.Parameters.Add(parameter.ToDatabaseParameterInfo());

			return target;
		}

		/// <inheritdoc />
		public override IEnumerable<ValidationFinding> GetValidationFindings()
		{
			foreach (var finding in base.GetValidationFindings() ?? new ValidationFinding[0])
				yield return finding;

			// The connection is tested only when the target is enabled and, for
			// UsernameAndPassword, only when both credentials are present, so a test that would
			// certainly fail is not attempted.
			var testDatabaseConnection = this.Enabled;

			if (this.Enabled && this.AuthenticationType == AuthenticationType.UsernameAndPassword)
			{
				if (String.IsNullOrWhiteSpace(this.UserName))
				{
					testDatabaseConnection = false;
					yield return new ValidationFinding(ValidationFindingType.Warning,
						this.GetType().FullName + ".UserName",
						String.Format(Findings.DBUserName_MustNotBeEmpty)
						);
				}

				if (String.IsNullOrWhiteSpace(this.Password))
				{
					testDatabaseConnection = false;
					yield return new ValidationFinding(ValidationFindingType.Warning,
						this.GetType().FullName + ".Password",
						String.Format(Findings.DBPassword_MustNotBeEmpty)
					);
				}
			}

			// This opens a real SQL connection during validation, which can block for the client's
			// connect timeout when the server is unreachable.
			if (testDatabaseConnection && !this.TestConnection())
			{
				yield return new ValidationFinding(ValidationFindingType.Warning,
					this.GetType().FullName + ": Connection Settings",
					String.Format(Findings.FailedToConnectToDatabase)
				);
			}

			// Null lists and null entries are skipped here so one bad entry does not stop the
			// other findings.
			foreach (var parameter in this.Parameters ?? new DatabaseTargetParameter[0])
			{
				var parameterFindings = parameter?.GetValidationFindings() ?? new ValidationFinding[0];
				foreach (var parameterFinding in parameterFindings)
					yield return parameterFinding;
			}
		}

		/// <summary>
		/// Builds the command type from the <see cref="AdvancedConfiguration.CommandType"/> property.
		/// </summary>
		/// <returns>Returns the command type specified by <see cref="AdvancedConfiguration.CommandType"/>.</returns>
		internal System.Data.CommandType GetCommandType()
		{
			switch (this.Advanced.CommandType)
			{
				case Targets.CommandType.Text:
					return System.Data.CommandType.Text;
				case Targets.CommandType.StoredProcedure:
					return System.Data.CommandType.StoredProcedure;
				default:
					throw new NotSupportedException(String.Format(Exceptions.CommandTypeInvalid, this.Advanced.CommandType));
			}
		}

		/// <summary>
		/// Builds the database connection string from the configuration.
		/// </summary>
		/// <returns>Returns the connection string.</returns>
		private string GetConnectionString()
		{
			var builder = new StringBuilder();
			builder.Append("Server=");
			builder.Append(EscapeValueForConnectionString(this.Host));
			builder.Append(";");

			// IntegratedSecurity never writes credentials, even if UserName or Password are set.
			switch (this.AuthenticationType)
			{
				case AuthenticationType.UsernameAndPassword:
					builder.Append("User id=");
					builder.Append(EscapeValueForConnectionString(this.UserName));
					builder.Append(";Password=");
					builder.Append(EscapeValueForConnectionString(this.Password));
					builder.Append(";");
					break;
				case AuthenticationType.IntegratedSecurity:
					builder.Append("Trusted_Connection=SSPI;");
					break;
				default:
					throw new NotSupportedException(String.Format(Exceptions.AuthenticationTypeInvalid, this.AuthenticationType));
			}

			// With no database name, the server uses the login's default database.
			if(String.IsNullOrWhiteSpace(this.Database))
			{
				// Don't specify a database
			}
			else
			{
				builder.Append("Database=");
				// Database is the last key, so it needs no trailing semicolon.
				builder.Append(EscapeValueForConnectionString(this.Database));;
			}
			return builder.ToString();
		}

		/// <summary>
		/// Escapes a value including ' and " for use in a connection string.
		/// </summary>
		/// <param name="value">The value to be escaped.</param>
		/// <returns>Returns the escaped string.</returns>
		internal static string EscapeValueForConnectionString(string value)
		{
			// Null, empty or whitespace values pass through unchanged.
			if (String.IsNullOrWhiteSpace(value))
				return value;

			// A value already wrapped in matching quotes is taken as escaped and returned as is.
			// For example 'abc' stays 'abc', even if it was meant literally.
			if (value.IsWrappedWith('\'') || value.IsWrappedWith('"'))
			{
				// Escaping already done
				return value;
			}

			var hasSingleQuote = value.ContainsChar('\'');
			var hasDoubleQuote = value.ContainsChar('"');

			// Only quotes or a semicolon force quoting; otherwise the value goes in bare. For
			// example, ab;c becomes 'ab;c' and it's becomes "it's".
			if (hasSingleQuote || hasDoubleQuote || value.ContainsChar(';'))
			{
				if (!hasSingleQuote)
				{
					// Simple to escape
					return "'" + value + "'";
				}
				else if (!hasDoubleQuote)
				{
					// Escape another way
					return "\"" + value + "\"";
				}
				else
				{
					// Double the double quotes inside double quotes
					var doubleStringQuote = value.Replace("\"", "\"\"");
					// For example, a'b"c becomes "a'b""c".
					return "\"" + doubleStringQuote + "\"";
				}
			}

			return value;
		}

		/// <summary>
		/// Tries to connect to the database using SqlConnection.
		/// </summary>
		/// <returns>Returns true if able to open the database, false otherwise.</returns>
		private bool TestConnection()
		{
			try
			{
				// The connection string comes from the current settings, so this tests exactly
				// what AsNLogTarget would use.
				using (var conn = new SqlConnection(this.GetConnectionString()))
				{
					conn.Open();
					return true;
				}
			}
			catch
			{
				// Every failure, including an invalid connection string, is reported as a simple
				// false; the cause is not kept.
				return false;
			}
		}

		/// <summary>
		/// Contains advanced configuration.
		/// </summary>
		[DataContract]
		[UsesNLogResourceManager]
		public new class AdvancedConfiguration: NLogLogTargetConfigurationBase.AdvancedConfiguration
		{
			/// <summary>
			/// Gets or sets "layout" (value ignored).
			/// </summary>
			[JsonConfEditor(Hidden = true)]
			public new string Layout { get => base.Layout; set => base.Layout = value; }
			
			/// <summary>
			/// Determines if the connection is kept open between log writes.
			/// </summary>
			[DataMember]
			[JsonConfEditor(
				DefaultValue = true,
				Label = "$$NLog_Targets_DatabaseTarget_KeepConnectionOpen_Label",
				HelpText = "$$NLog_Targets_DatabaseTarget_KeepConnectionOpen_HelpText"
			)]
			public bool KeepConnectionOpen { get; set; } = true;

			/// <summary>
			/// Gets or sets the command type.
			/// </summary>
			[DataMember]
			[JsonConfEditor(
				Label = "$$NLog_Targets_DatabaseTarget_CommandType_Label",
				HelpText = "$$NLog_Targets_DatabaseTarget_CommandType_HelpText",
				DefaultValue = CommandType.Text
			)]
			public CommandType CommandType { get; set; } = CommandType.Text;
		}
	}
}

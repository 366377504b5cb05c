using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using CyviRel.AuthenticationProviders;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.ServiceModel.Security.Tokens;
using System.Web.SessionState;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CyviRel.AuthenticationProviders.Common
{
	public class Helper
	{
		//Configuration
		const string autoClaim = "<set-on-first-use>";
		const string updateClaimKey = "SetRequiredClaim";

		///<summary>
		/// Process the account name with the M-Files format
		/// Optionally forces a down-level account name (e.g. DOWNLEVEL\username) and uses claim rule to process it
		/// </summary>
		/// <param name="claims">Outgoing claims to the M-Files Server</param>
		public static void ProcessAccountName(IStringDictionary configuration, bool fullLogging, IStringDictionary claims, string accountClaimName, string domainClaimName = null, string accountClaim2Name = null, string loginHintClaimName = null)
		{
			// Force down-level account name and upper-case it
			bool isForceDownLevelAccountName = bool.Parse(configuration.GetValueOrDefault("ForceDownLevelAccountName", "true").ToLowerInvariant());

			// Create domain\username from domain + username claims
			if(!string.IsNullOrEmpty(domainClaimName) && !string.IsNullOrEmpty(claims.GetValueOrDefault(domainClaimName, "")) && !string.IsNullOrEmpty(claims.GetValueOrDefault(accountClaimName, "")))
			{
				// Joins the two claims as domain\account, e.g. "CORP" and "jdoe" give "CORP\jdoe".
				// The result is already down-level, so the UPN conversion further down is switched
				// off.
				string downLevelAccount = claims.GetValue(domainClaimName) + "\\" + claims.GetValue(accountClaimName);
				claims[accountClaimName] = downLevelAccount;
				isForceDownLevelAccountName = false;
			}

			// User alternate claim name to set User name
			// Mainly for cases when the IDP sends multiple username claims, but one (AccountClaim2) should always have the correct username
			if(!string.IsNullOrEmpty(accountClaim2Name) && !claims.Contains(accountClaimName) && claims.Contains(accountClaim2Name))
			{
				// Used only when the primary account claim is missing. After this, the
				// ForceDownLevelAccountName2 setting (default false) decides the UPN conversion,
				// not the first setting.
				claims[accountClaimName] = claims[accountClaim2Name];
				isForceDownLevelAccountName = bool.Parse(configuration.GetValueOrDefault("ForceDownLevelAccountName2", "false").ToLowerInvariant());
			}

			// Set login hint
			// Note: In certain environments the login hint might be needed from another claim (passed in loginHintClaimName), where the configuration claim types can't be trusted.
			if(!string.IsNullOrEmpty(loginHintClaimName) && claims.Contains(loginHintClaimName))
			{
				claims["M-Files::LoginHint"] = claims[loginHintClaimName];
			} else if (claims.Contains(accountClaimName)) {
				claims["M-Files::LoginHint"] = claims[accountClaimName];
			}

			// Force the down-level name format
			if(isForceDownLevelAccountName && claims.Contains(accountClaimName) && claims[accountClaimName].Contains("@"))
			{
				string downLevelAccount = UPNToDownLevel(claims[accountClaimName]);
				if(!string.IsNullOrEmpty(downLevelAccount))
				{
					claims[accountClaimName] = downLevelAccount;
				}
			}

			// Map federated domain to actual AD domain
			OverrideDomainsWith(configuration, claims, fullLogging);
		}

		/// <summary>
		/// Get the Downevel account name format from given UPN format
		/// </summary>
		/// <param name="userPrincipalName">Username in form of x@y.z</param>
		/// <returns>Username in form of y\\z</returns>
		public static string UPNToDownLevel(string userPrincipalName)
		{
			string downLevelAccountName = "";
			if(userPrincipalName.Contains("@"))
			{
				// Split('@')[1] takes only the text between the first and second '@'. Input
				// without '@' is returned unchanged, and null input throws.
				downLevelAccountName = userPrincipalName.Split('@')[1] + "\\" + userPrincipalName.Split('@')[0];
			} 
			else
			{
				downLevelAccountName = userPrincipalName;
			}
			return downLevelAccountName;
		}

		/// <summary>
		/// Replaces domains contained within a collection claims. Replacing one claim containing a username, should change all claims using the given username.
		/// </summary>
		/// <param name="claims">Claims mapping</param>
		public static void OverrideDomainsWith(IStringDictionary configuration, IStringDictionary claims, bool fullLogging)
		{
			// Get domain mappings as a dictionary
			string domains = configuration.GetValueOrDefault("DomainMapping", "");

			// With no DomainMapping configured, the account claim keeps the domain it already has.
			if(string.IsNullOrEmpty(domains))
			{
				return;
			}

			System.Collections.Specialized.StringDictionary domainMappings = new System.Collections.Specialized.StringDictionary();

			using(StringReader stringReader = new StringReader(domains))
			{    
				string line;
				while((line = stringReader.ReadLine()) != null)
				{
					if(line.Contains(':'))
					{
						// Each line is "from:to". Only the first two parts are used, so any text
						// after a second ':' is ignored.
						string[] mappings = line.Split(':');

						if(mappings[0].Trim().Length < 1 || mappings[1].Trim().Length < 1)
						{
							// An empty side is only logged as invalid. The mapping is still added
							// below unless its target domain is already taken.
							WriteToApplicationLog(string.Format("Domain mapping '{0}' is invalid.", mappings[0] + "->" + mappings[1]), EventLogEntryType.Information, fullLogging);
						}

						// Each target domain can have only one source. A later line that maps to
						// an existing target is logged and skipped, so the first one wins.
						// StringDictionary keys are case-insensitive, and a repeated source domain
						// makes Add throw.
						if(domainMappings.ContainsValue(mappings[1]))
						{
							WriteToApplicationLog(string.Format("Domain mapping '{0}' is invalid. The domain '{1}' has already been mapped.", mappings[0] + "->" + mappings[1], mappings[1]), EventLogEntryType.Information, fullLogging);
						} 
						else
						{
							domainMappings.Add(mappings[0], mappings[1]);
						}
					}
				}
			}

			// Override account claim with correct domain
			string accountClaimName = configuration.GetValue("AccountClaim");
			if(claims.Contains(accountClaimName))
			{
				string accountName = claims[accountClaimName];

				if(accountName.Contains("\\"))
				{
					// Only the text before the first '\' is looked up, case-insensitively, and any
					// text after a second '\' is dropped. For example, with "FED:CORP", "fed\jdoe"
					// becomes "CORP\jdoe".
					string vaultDomain = accountName.Split('\\')[0].Trim();
					string vaultAccount = accountName.Split('\\')[1].Trim();

					if(domainMappings.ContainsKey(vaultDomain))
					{
						string overriddenDomain = domainMappings[vaultDomain] + "\\" + vaultAccount;
						claims[accountClaimName] = overriddenDomain;
					}
				}
			}
		}

		/// <summary>
		/// Writes claims into the application log
		/// </summary>
		/// <param name="claims">Claims to log</param>
		/// <param name="description">Claims log entry description</param>
		public static void LogClaims(IStringDictionary configuration, IStringDictionary claims, string description)
		{
			bool logClaims = bool.Parse(configuration.GetValueOrDefault("LogClaims", "false").ToLowerInvariant());
			bool fullLogging = bool.Parse(configuration.GetValueOrDefault("EnableLogging", "false").ToLowerInvariant());
			// Claims are written when either LogClaims or EnableLogging is true. Each value must
			// parse as a bool, otherwise bool.Parse throws.
			if(!(logClaims || fullLogging))
			{
				return;
			}

			string logEntry = "";

			// Description (optional)
			if(!string.IsNullOrEmpty(description))
			{
				logEntry += description + ":\n\n";
			}

			// Claims
			logEntry += FormatForLogging(claims);

			// Always log claims
			WriteToApplicationLog(logEntry, EventLogEntryType.Information, true);
		}

		/// <summary>
		/// Writes a StringDictionary object into the application log.
		/// </summary>
		/// <param name="description">Description of the entries.</param>
		/// <param name="dict">StringDictionary containing the entries.</param>
		public static void LogStringDictionary(string description, IStringDictionary dict, bool fullLogging)
		{
			string logEntry = "";

			// Skip dumping the values if full logging is not enabled.
			if(!fullLogging)
			{
				return;
			}

			if(!string.IsNullOrEmpty(description))
			{
				logEntry += description + ":\n\n";
			}

			// Claims
			logEntry += FormatForLogging(dict);

			// Log dictionary
			WriteToApplicationLog(logEntry, EventLogEntryType.Information, true);
		}

		/// <summary>
		/// Writes a StringDictionary into a readable format.
		/// </summary>
		/// <param name="dict">StringDictionary containing the entries.</param>
		/// <returns>Formatted string containing the dictionary entries.</returns>
		private static string FormatForLogging(IStringDictionary dict)
		{
			string logEntry = "";

			// Loop through the dictionary entries.
			var keys = dict.Keys;
			for(int i = 0; i < keys.Count; i++)
			{
				var key = keys[i];
				var value = dict[key];

				// Split value into multiple rows (some claims such as AD groups can have multiple values).
				var values = value?.Split('\n');
				if(values != null)
				{
					for(int v = 0; v < values.Length; v++)
					{
						logEntry += key + " = " + values[v] + "\n";
					}
				} 
				else
				{
					logEntry += key + " = " + value + "\n";
				}
			}

			return logEntry;
		}

		/// <summary>
		/// Checks that required claim(s) exist and contain correct values
		/// Sets "autoClaim" for first use claims
		/// </summary>
		/// <param name="claims">Identity claims to validate</param>
		/// <returns>True if claim is valid</returns>
		public static bool ValidateRequiredClaims(IStringDictionary configuration, IStringDictionary claims)
		{
			bool claimIsValid = true;

			if(configuration.Contains("RequiredClaims"))
			{
				// RequiredClaims lists claim names and expected values on alternating lines: name,
				// value, name, value. A trailing name with no value line is ignored by the (i+1)
				// bound.
				string[] requiredClaims = configuration.GetValue("RequiredClaims").Split('\n');

				// requiredClaim would be i.e. http://<url>/someClaim
				for(int i = 0; (i+1) < requiredClaims.Length; i += 2)
				{
					string requiredClaim = requiredClaims[i];
					string expectedValue = requiredClaims[i+1];

					if(!claims.Contains(requiredClaim))
					{
						// A missing required claim fails validation at once, and the pairs after
						// it are not checked.
						claimIsValid = false;
						break;
					}

					if (expectedValue == autoClaim)
					{
						// When the expected value is the set-on-first-use placeholder, any value
						// is accepted. The claim name and its current value go into
						// SetRequiredClaim, separated by '\n'.
						claims[updateClaimKey] = requiredClaim + "\n" + claims.GetValue(requiredClaim);
						claimIsValid = true;
					}
					else
					{
						// The claim passes if any one of its '\n'-separated values equals the
						// expected value exactly, including case.
						claimIsValid = false;
						string[] actualValues = claims.GetValue(requiredClaim).Split('\n');
						foreach(string actualValue in actualValues)
						{
							if(actualValue == expectedValue)
							{
								claimIsValid = true;
								break;
							}
						}
					}

					if(claimIsValid)
					{
						// The first pair that matches ends validation as a pass. So the pairs are
						// alternatives (OR), and the final result reflects only the last pair
						// checked.
						break;
					}
				}
			}

			return claimIsValid;
		}

		/// <summary>
		/// Returns one or more certificates (base64 encoded strings) in between (IN|RE)CLUDE_*_CERTIFICATE_* tags
		/// </summary>
		/// <param name="certificateDisplayNameOrPurpose">Certificate purpose in inline cfg section name</param>
		/// <param name="certificatesStringMultilineBase64Encoded">Link to certificates string (array)</param>
		/// <param name="primaryCertificateBase64Encoded">Link to primary certificate string (120-256 chars)</param>
		/// <param name="primaryCertificateFile">Link to primary certificate file (absolute path)</param>
		/// <param name="primaryCertificateSerialNumber">Link to primary certificate SN</param>
		/// <param name="primaryCertificateThumbprint">Link to primary certificate ID (Thumprint)</param>
		/// <param name="primaryCertificateSubject">Link to primary certificate subject (Subject or Issuer)</param>
		/// <param name="secondaryCertificateBase64Encoded">Link to secondary certificate string (120-256 chars)</param>
		/// <param name="secondaryCertificateFile">Link to secondary certificate file (absolute path)</param>
		/// <param name="secondaryCertificateSerialNumber">Link to secondary certificate SN</param>
		/// <param name="secondaryCertificateThumbprint">Link to secondary certificate ID (Thumprint)</param>
		/// <param name="secondaryCertificateSubject">Link to secondary certificate subject (Subject or Issuer)</param>
		/// <returns></returns>
		public static X509Certificate2Collection GetCertificates(string certificateDisplayNameOrPurpose, string certificatesStringMultilineBase64Encoded, string primaryCertificateBase64Encoded, string primaryCertificateFile, string primaryCertificateSerialNumber, string primaryCertificateThumbprint, string primaryCertificateSubject, string secondaryCertificateBase64Encoded, string secondaryCertificateFile, string secondaryCertificateSerialNumber, string secondaryCertificateThumbprint, string secondaryCertificateSubject)
		{
			var certificates = new X509Certificate2Collection();

			// Does the section exist, and does it contain certificate strings?
			if(!string.IsNullOrEmpty(certificatesStringMultilineBase64Encoded)) 
			{
				using(StringReader stringReader = new StringReader(certificatesStringMultilineBase64Encoded))
				{    
					string line;
					while((line = stringReader.ReadLine()) != null)
					{
						try
						{
							var certificate = new X509Certificate2(Convert.FromBase64String(line));
							if(certificate != null)
							{
								certificates.Add(certificate);
							}
						} catch(Exception)
						{
							// Any line that is not valid base64 or certificate data, including a
							// blank line, fails the whole collection. The original error is
							// replaced by this message.
							throw new ApplicationException("The certificate string is invalid.");
						}
					}
				}
			} else {
				// Add primary certificate
				var primaryCertificate = GetCertificate(certificateDisplayNameOrPurpose, primaryCertificateBase64Encoded, primaryCertificateFile, primaryCertificateSerialNumber, primaryCertificateThumbprint, primaryCertificateSubject);
				// The primary certificate is required. GetCertificate throws if nothing is
				// configured for it or it is not found.
				certificates.Add(primaryCertificate);

				// Add secondary certificate
				if(!string.IsNullOrEmpty(secondaryCertificateBase64Encoded) || !string.IsNullOrEmpty(secondaryCertificateFile) || !string.IsNullOrEmpty(secondaryCertificateSerialNumber) || !string.IsNullOrEmpty(secondaryCertificateThumbprint) || !string.IsNullOrEmpty(secondaryCertificateSubject))
				{
					var secondaryCertificate = GetCertificate(certificateDisplayNameOrPurpose, secondaryCertificateBase64Encoded, secondaryCertificateFile, secondaryCertificateSerialNumber, secondaryCertificateThumbprint, secondaryCertificateSubject);
					certificates.Add(secondaryCertificate);
				}
			}

			return certificates;
		}

		/// <summary>
		/// Returns certificate matching the given base64-encoded string, serial number, or (Subject or Issuer)
		/// and checks that the list contains a single matching certificate
		/// </summary>
		/// <param name="certificateDisplayNameOrPurpose">Certificate purpose</param>
		/// <param name="certificateString">Base64-encoded string certificate</param>
		/// <param name="certificateFile">File path to certificate file</param>
		/// <param name="certificateSerialNumber">Certificate serial number</param>
		/// <param name="certificateThumbprint">Certificate thumbprint/name (pwd with openssl)</param>
		/// <param name="certificateSubject">Subject or Issuer (Distinguished name and then name used if none found)</param>
		/// <returns></returns>
		public static X509Certificate2 GetCertificate(string certificateDisplayNameOrPurpose, string certificateString, string certificateFile, string certificateSerialNumber, string certificateThumbprint, string certificateSubject)
		{
			// Find and assign signing certificate
			X509Certificate2 signingCertificate = null;
			// Sources are tried in a fixed order: inline string, file, serial number, thumbprint,
			// subject. Only the first non-empty one is used.
			if(!string.IsNullOrEmpty(certificateString)) 
			{
				try
				{
					signingCertificate = new X509Certificate2(Convert.FromBase64String(certificateString));
				} catch(Exception)
				{
					throw new ApplicationException("The certificate string is invalid.");
				}
			}
			else if(!string.IsNullOrEmpty(certificateFile))
			{
				signingCertificate = GetCertificateFromFile(certificateFile);
			} 
			else if(!string.IsNullOrEmpty(certificateSerialNumber))
			{
				// Only characters outside printable ASCII are removed here. Spaces and letter case
				// are kept, because both optional flags stay at their defaults.
				signingCertificate = GetCertificateFromStore(X509FindType.FindBySerialNumber, CleanUpCertificateSNOrThumbprint(certificateSerialNumber));
			}
			else if(!string.IsNullOrEmpty(certificateThumbprint))
			{
				signingCertificate = GetCertificateFromStore(X509FindType.FindByThumbprint, CleanUpCertificateSNOrThumbprint(certificateThumbprint));
			}
			else if(!string.IsNullOrEmpty(certificateSubject))
			{
				signingCertificate = null;
				// A failed distinguished-name lookup, including zero or multiple matches, is
				// swallowed so the subject-name search can be tried next.
				try
				{
					signingCertificate = GetCertificateFromStore(X509FindType.FindBySubjectDistinguishedName, certificateSubject);
				}
				catch
				{
					// do nothing quietly if did not find it based on distinguished name
				}
				if(signingCertificate == null)
				{
					// FindBySubjectName is a substring match, so a short subject can match more
					// than one certificate and throw.
					signingCertificate = GetCertificateFromStore(X509FindType.FindBySubjectName, certificateSubject);
				}
			} else
			{
				throw new ApplicationException(string.Format("The certificate for {0} has not been configured.", certificateDisplayNameOrPurpose));
			}

			if(signingCertificate == null) 
			{
				throw new ApplicationException(string.Format("The certificate for {0} was not found.", certificateDisplayNameOrPurpose));
			}

			return signingCertificate;
		}

		/// <summary>
		/// Gets a certificate from Local Machine certificate store (a single certificate match should exist)
		/// </summary>
		/// <param name="findType">X509FindType to use to find the certificate</param>
		/// <param name="findValue">Issuer or Subject of the certificate</param>
		/// <returns>.NET certificate</returns>
		public static X509Certificate2 GetCertificateFromStore(X509FindType findType, object findValue) {
			//Get a collection of matching certificates from the Local Machine store
			X509Store store = new X509Store(StoreLocation.LocalMachine);
			store.Open(OpenFlags.OpenExistingOnly);
			bool bValidOnly = false;
			// validOnly is false, so expired or untrusted certificates are also returned.
			X509Certificate2Collection certificates = store.Certificates.Find(findType, findValue, bValidOnly);

			// Exactly one match is required. Zero or several matches throw, so an ambiguous
			// configuration never silently picks one certificate.
			if(certificates.Count == 0) {
				throw new ApplicationException(string.Format("The certificate \"{0}\" was not found from the Local Machine certificate store.", findValue.ToString()));
			}

			if(certificates.Count > 1) {
				throw new ApplicationException(string.Format("Multiple \"{0}\" certificates were found from the Local Machine certificate store.", findValue.ToString()));
			}

			X509Certificate2 certificate = certificates[0];
			if(certificate == null) {
				throw new ApplicationException("The certificate was not found.");
			}

			return certificate;
		}

		/// <summary>
		/// Gets a certificate from a .cer file
		/// </summary>
		/// <param name="fullPath">Full path to the certificate file</param>
		/// <returns>.NET certificate</returns>
		public static X509Certificate2 GetCertificateFromFile(string fullPath) {
			if(string.IsNullOrEmpty(fullPath)) {
				throw new ApplicationException("The certificate file path is empty.");
			}

			if(!System.IO.File.Exists(fullPath)) {
				throw new ApplicationException(string.Format("The certificate file \"{0}\" does not exist.", fullPath));
			}

			//Load the certificate from the file
			X509Certificate2 certificate = new X509Certificate2(fullPath);

			if(certificate == null) {
				throw new ApplicationException("The certificate was not found.");
			}

			return certificate;
		}

		/// <summary>
		/// Clean up the Certificate Serial Number or Thumbprint. Removes "special" starting and ending characters and other paraphernalia that could
		/// be copied and pasted from some evil source. Then optionally removes spaces (some implementations of serial numbers contain spaces between the letters, some do not
		/// and the original library removes whitespaces when using Find* methods) and can convert the remaining letters to uppercase (the library searcher performs a
		/// case sensitive search, so will not find letters if the serSet.cer file was "sloppily" edited with a notepad, which tends to make the thumbprint lower case,
		/// and the serSet.cfg file uses uppercase letters, in which case the letters need to be converted to uppercase).
		/// </summary>
		/// <param name="serialNumberOrThumbprint">The certificate's serial number or thumbprint.</param>
		/// <param name="removeWhitespace">True to remove whitespace characters (default = false).</param>
		/// <param name="convertToUpperCase">True to convert letters to upper case (default = false).</param>
		/// <returns>Cleaned up serial number or thumbprint.</returns>
		public static string CleanUpCertificateSNOrThumbprint(string serialNumberOrThumbprint, bool removeWhitespace = false, bool convertToUpperCase = false)
		{
			var certificateSNOrThumbprint = serialNumberOrThumbprint;
			if(certificateSNOrThumbprint != null)
			{
				// Removes every character outside printable ASCII (0x20 to 0x7E), such as
				// invisible marks copied along with a thumbprint.
				certificateSNOrThumbprint = Regex.Replace(certificateSNOrThumbprint, @"[^\u0020-\u007E]", string.Empty);
				
				if(removeWhitespace)
				{
					certificateSNOrThumbprint = Regex.Replace(certificateSNOrThumbprint, @"[\s]", string.Empty); // Remove whitespace
				}
				
				if (convertToUpperCase) {
					certificateSNOrThumbprint = certificateSNOrThumbprint.ToUpperInvariant();
				}
			}
			return certificateSNOrThumbprint;
		}

		/// <summary>
		/// Writes a message into the application log
		/// </summary>
		/// <param name="msg">Message</param>
		/// <param name="type">Type of message</param>
		public static void WriteToApplicationLog(string msg, EventLogEntryType type, bool fullLogging)
		{
			// Log only errors and warnings when full logging is not enabled
			if((type == EventLogEntryType.Error || type == EventLogEntryType.Warning) || fullLogging)
			{
				EventLog log = new EventLog();
				// Writing requires the "M-Files" event source to be registered; WriteEvent throws
				// if it is missing and the process cannot create it.
				log.Source = "M-Files";

				// Error entries use this ID unless the type is Information or Warning. Any other
				// type, such as audit types, also gets the error ID.
				long eventLogId = 0xC0040003;
				if(type == EventLogEntryType.Information)
				{
					eventLogId = 0x40004;
				} 
				else if(type == EventLogEntryType.Warning)
				{
					eventLogId = 0x80040005;
				}

				try
				{
					log.WriteEvent(new EventInstance(eventLogId, 0, type), null, msg);
				}
				catch(ArgumentException)
				{
					// Event logs that take only 16-bit event IDs (Mono's) get the code part of the ID.
					log.WriteEvent(new EventInstance(eventLogId & 0xFFFF, 0, type), null, msg);
				}
			}
		}

		/// <summary>
		/// Clear cookies to prevent automatic login to the federation provider site
		/// Takes a semicolon-delimited string list of cookies to delete
		/// </summary>
		/// <param name="clearCookiesFromDomains"></param>
		public static void ClearCookiesUnderGivenDomain(string clearCookiesFromDomains)
		{
			if(!string.IsNullOrEmpty(clearCookiesFromDomains))
			{
				foreach(string domainUnderCookieDirectory in clearCookiesFromDomains.Split(';'))
				{
					if(string.IsNullOrEmpty(domainUnderCookieDirectory))
					{
						continue;
					}

					// The Cookies folder is listed again for every domain. A .txt cookie file is
					// deleted if its contents contain the domain string anywhere, as a plain
					// substring match.
					foreach(string cookieFilePath in System.IO.Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.Cookies)))
					{
						if(!string.IsNullOrEmpty(cookieFilePath) && cookieFilePath.EndsWith(".txt"))
						{
							string fileContent = "";
							using(StreamReader sr = new StreamReader(cookieFilePath))
							{
								fileContent = sr.ReadToEnd();
							}
							if(fileContent.Contains(domainUnderCookieDirectory))
							{
								File.Delete(cookieFilePath);
							}
						}
					}
				}
			}
		}

		
		/// <summary>
		/// Handle known exceptions
		/// </summary>
		/// <param name="ex">Exception object</param>
		public static void ProcessKnownExceptions(Exception ex)
		{
			// This checks the exact type, so subclasses are not matched. A matching exception is
			// replaced by its inner exception, which is null if it has none. Any other exception
			// passes through without being thrown.
			if(ex.GetType() == typeof(System.ServiceModel.Security.MessageSecurityException))
			{
				throw (ex as System.ServiceModel.Security.MessageSecurityException).InnerException;
			}
		}

		/// <summary>
		/// SAML2 logout (some IDPs required a session to clear, so we call logout via a background web browser)
		/// </summary>
		/// <param name="enableLogging">True to write additional logs into the windows application log</param>
		/// <param name="logoutURL">URI to the logout service</param>
		public static void LogOutUser(bool enableLogging, string logoutURL)
		{
			LogoutAPI logoutAPI = new LogoutAPI();
			logoutAPI.LogOutUser(enableLogging, logoutURL);
		}


		public static async Task<CoreWebView2Environment> CreateWebView2EnvironmentAsync()
		{
			// The browser profile lives in a fixed folder under local app data, so its cookies and
			// session persist between runs.
			var appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "M-Files", "WebView2-auth");

			// allowSingleSignOnUsingOSPrimaryAccount lets the embedded browser sign in using the
			// Windows primary account.
			var options = new CoreWebView2EnvironmentOptions(additionalBrowserArguments: null, language: null, targetCompatibleBrowserVersion: null, allowSingleSignOnUsingOSPrimaryAccount: true);

			return await CoreWebView2Environment.CreateAsync(browserExecutableFolder: null, userDataFolder: appFolder, options);
		}
	}
}

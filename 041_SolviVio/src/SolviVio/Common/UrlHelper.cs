using MFilesAPI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace SolviVio.Common
{
    /// <summary>
    /// Builds object links for each client and reads the configured web base addresses. Every URL
    /// method returns an empty string rather than null when no base address is configured for the
    /// web clients.
    /// </summary>
    public static class UrlHelper
    {
        /// <summary>
        /// Process-wide cache for CanUseOldLinkFragmentCombo, boxed so null can mean "not yet
        /// computed". It is shared by every vault in the process and is never reset, so the first
        /// vault asked decides the answer for all later calls.
        /// </summary>
        private static object canUseOldLinkFragmentCombo = null;

        /// <summary>
        /// Gets the text resource: Named value type for the CanonicalBaseUrl value.
        /// </summary>
        public static class Nvs
        {
            /// <summary>
            /// Both base addresses live in the same system configuration namespace, so SetBaseUrls
            /// can write them in one call.
            /// </summary>
            public const MFNamedValueType Type = MFNamedValueType.MFSystemConfigurationNamedValueType;
            public const string Namespace = "M-Files.Core.WebConfiguration";
            public const string ClassicWebKey = "CanonicalBaseURL";
            public const string WebKey = "CanonicalBaseURLvNext";
        }

        /// <summary>
        /// Identifies the object version based on object type ID, object ID and version number. It also 
        /// determines the platform on which the URL is to be used (Desktop, Web or Mobile), as well as whether the 
        /// link should point to a specific version or to the latest version. This is all the information that M-Files 
        /// needs in order to determine the address which contains the data that is being linked to.
        /// This method uses <see cref="GetObjectUrlForDesktop(ObjVerEx,bool, MFilesAPI.MFilesURLType)"/>, 
        /// <see cref="GetObjectUrlForWeb(ObjVerEx, bool)"/>, <see cref="GetObjectUrlForVnextWeb(ObjVerEx, bool)"/> & 
        /// <see cref="GetObjectUrlForMobile(ObjVerEx, bool, MFilesAPI.MFilesURLType)"/> as appropriate.
        /// </summary>
        /// <param name="objVerEx">The object and version identifier.</param>
        /// <param name="platform">Identifies the platform on which the URL will be used. Defaults to UrlTargetPlatform.Desktop.</param>
        /// <param name="specificVersion">True to create a link to the specific version, false to create a link to the latest version.</param>
        /// <param name="urlType">The type of URL to be considered.</param>
        /// <returns>
        /// A URL that should point to the object version referenced by the ObjVerEx object. 
        /// Unlike with server events, external URLs are pushed to the M-Files client start page. 
        /// This means the external URLs must be able to point to the object version specified even if there hasn't yet 
        /// been an opportunity to push a URL for the object version earlier in the session. This is done by passing ObjVer information 
        /// (ObjID, ObjType, ObjVersion) to the targeted platform in the URL. This leads to longer URLs, but if you consider this optimization, 
        /// note that Desktop platform happens to support a special syntax for RetrieveURLs: "idref=ID&typeref=TYPE" or simply "id=ID&type=TYPE". 
        /// This will tell the Desktop to automatically get the latest object version (which is expected to be available in the Vault when the 
        /// external link is followed) rather than having to push an entire URL.
        /// </returns>
        /// <remarks>
        /// Note that if you use the "GetMFilesUrlForObject" or "GetMFilesLinkForObject" methods on VaultObjectOperations, some parameters 
        /// passed to the method may be left out of the entries added to the Transaction dictionary (based on context information from the current 
        /// operation). This applies only to "specificVersion".
        /// </remarks>
        public static string GetObjectUrl(ObjVerEx objVerEx, UrlTargetPlatform platform = UrlTargetPlatform.Desktop, bool specificVersion = false, MFilesAPI.MFilesURLType urlType = MFilesURLType.MFilesURLTypeDefault)
        {
            // Any platform value other than Web, VnextWeb or Mobile falls through to the desktop
            // link, including values added to the enum later.
            if (platform == UrlTargetPlatform.Web)
            {
                return GetObjectUrlForWeb(objVerEx, specificVersion);
            }
            else if (platform == UrlTargetPlatform.VnextWeb)
            {
                return GetObjectUrlForVnextWeb(objVerEx, specificVersion);
            }
            else if (platform == UrlTargetPlatform.Mobile)
            {
                return GetObjectUrlForMobile(objVerEx, specificVersion, urlType);
            }
            else
            {
                // Desktop is the default branch, matching the default value of the platform
                // parameter.
                return GetObjectUrlForDesktop(objVerEx, specificVersion, urlType);
            }
        }

        /// <summary>
        /// Identifies the object version based on object type ID, object ID and version number. It also 
        /// determines whether the link should point to a specific version or to the latest version. This is all 
        /// the information that the M-Files Desktop needs in order to determine the address which contains 
        /// the data that is being linked to. This is basically a link to display the object version in the M-Files Desktop.
        /// </summary>
        /// <param name="objVerEx">The object and version identifier.</param>
        /// <param name="specificVersion">True to create a link to the specific version, false to create a link to the latest version.</param>
        /// <param name="urlType">The type of URL to be considered.</param>
        /// <returns>
        /// A URL that should point to the object version referenced by the ObjVerEx object. 
        /// Unlike server events that push data back to the user interface via a LinkFragment attribute, external 
        /// URLs are pushed onto the M-Files client start page, meaning that an external URL must be able to point 
        /// to the object version specified even without there being an opportunity to push a LinkFragment for the 
        /// object version earlier in the session. You couldn't for example send an email containing a link to an 
        /// object version that has not yet been viewed. Desktop supports a special syntax for RetrieveURLs: 
        /// "idref=[ID]&typeref=[TYPE]". This will automatically get the latest object version (which is expected to 
        /// be available in the Vault when the external link is followed) rather than having to push an entire URL.
        /// </returns>
        /// <remarks>
        /// Note that if you use the "GetMFilesUrlForObject" or "GetMFilesLinkForObject" methods on VaultObjectOperations, some parameters 
        /// passed to the method may be left out of the entries added to the Transaction dictionary (based on context information from the current 
        /// operation). This applies only to "specificVersion".
        /// </remarks>
        public static string GetObjectUrlForDesktop(ObjVerEx objVerEx, bool specificVersion = false, MFilesAPI.MFilesURLType urlType = MFilesURLType.MFilesURLTypeDefault)
        {
            // WARNING: When we get the URL for the object, we must ALWAYS provide a "specificVersion" (at least for the desktop,
            //          if we don't provide it, we usually get a link with ObjVer information as the fragment part instead of URL!).
            return objVerEx.Vault.ObjectOperations.GetMFilesURLForObject(objVerEx.ObjID, objVerEx.Version, specificVersion, urlType);
        }

        /// <summary>
        /// Identifies the object version based on object type ID, object ID and version number. It also 
		/// determines whether the link should point to a specific version or to the latest version. This is all 
        /// the information that M-Files Web needs in order to determine the address which contains the data
        /// that is being linked to. This generates a compatible URL needed to link to the M-Files Web site (OLD VERSION, MIGHT BE REMOVED!).
        /// </summary>
        /// <param name="objVerEx">The object and version identifier.</param>
        /// <param name="specificVersion">True to create a link to the specific version, false to create a link to the latest version.</param>
        /// <returns>
        /// A URL that should point to the object version referenced by the ObjVerEx object. 
        /// Unlike server events that push data back to the user interface via a LinkFragment attribute, external 
        /// URLs are pushed onto the M-Files client start page, meaning that an external URL must be able to point 
        /// to the object version specified even without there being an opportunity to push a LinkFragment for the 
        /// object version earlier in the session. You can't for example not send an email containing a link to an 
        /// object version that has not yet been viewed. Unlike with the desktop client a LinkFragment must be sent  
        /// with the URL to enable M-Files Web to display the object version at the external URL, which is why 
        /// this is considered an advanced function and requires the overload that takes objIdentity as a parameter.
        /// </returns>
        /// <remarks>
        /// Note that if you use the "GetMFilesUrlForObject" or "GetMFilesLinkForObject" methods on VaultObjectOperations, some parameters 
        /// passed to the method may be left out of the entries added to the Transaction dictionary (based on context information from the current 
        /// operation). This applies only to "specificVersion".
        /// </remarks>
        public static string GetObjectUrlForWeb(ObjVerEx objVerEx, bool specificVersion = false)
        {
            // Trim URL slashes form our base URL:
            string baseURL = GetBaseUrlForWebAccess(objVerEx.Vault)?.TrimEnd(new char[] { '/' });
            // The vault GUID is stripped of braces for the classic web address, while the vNext
            // address keeps them, so the two formats must not share this code.
            string vaultGuid = objVerEx.Vault.GetGUID().Trim(new char[] { '{', '}' });
            string objectGuid = objVerEx.Info.ObjectGUID.Trim(new char[] { '{', '}' });
            // Without specificVersion the literal "latest" is used in place of a version number,
            // so the link follows the object as it changes.
            string version = specificVersion ? objVerEx.Version.ToString() : "latest";
            // When no classic base address is configured the caller gets an empty string, which
            // lets the fragment builders drop this link silently.
            if (string.IsNullOrWhiteSpace(baseURL))
                return "";
            else
                return string.Format("{0}/Default.aspx?#{1}/object/{2}/{3}", baseURL, vaultGuid, objectGuid, version);
        }

        /// <summary>
        /// This is just an alias for "GetObjectUrlForWeb" that we started to use after vNext web client was available, 
        /// to work nice with other similar methods.
        /// 
        /// Identifies the object version based on object type ID, object ID and version number. It also 
        /// determines whether the link should point to a specific version or to the latest version. This is all 
        /// the information that M-Files Web needs in order to determine the address which contains the data
        /// that is being linked to. This generates a compatible URL needed to link to the M-Files Web site.
        /// </summary>
        /// <param name="objVerEx">The object and version identifier.</param>
        /// <param name="specificVersion">True to create a link to the specific version, false to create a link to the latest version.</param>
        /// <returns>
        /// A URL that should point to the object version referenced by the ObjVerEx object. 
        /// Unlike server events that push data back to the user interface via a LinkFragment attribute, external 
        /// URLs are pushed onto the M-Files client start page, meaning that an external URL must be able to point 
        /// to the object version specified even without there being an opportunity to push a LinkFragment for the 
        /// object version earlier in the session. You can't for example not send an email containing a link to an 
        /// object version that has not yet been viewed. Unlike with the desktop client a LinkFragment must be sent  
        /// with the URL to enable M-Files Web to display the object version at the external URL, which is why 
        /// this is considered an advanced function and requires the overload that takes objIdentity as a parameter.
        /// </returns>
        /// <remarks>
        /// Note that if you use the "GetMFilesUrlForObject" or "GetMFilesLinkForObject" methods on VaultObjectOperations, some parameters 
        /// passed to the method may be left out of the entries added to the Transaction dictionary (based on context information from the current 
        /// operation). This applies only to "specificVersion".
        /// </remarks>
        public static string GetObjectUrlForClassicWeb(ObjVerEx objVerEx, bool specificVersion = false)
        {
            // Kept as a separate entry point so the link dictionary can name the classic client
            // alongside the other platforms.
            return GetObjectUrlForWeb(objVerEx, specificVersion);
        }

        /// <summary>
        /// Identifies the object version based on object type ID, object ID and version number. It also 
        /// determines whether the link should point to a specific version or to the latest version. This is all 
        /// the information that M-Files Web (vNext) needs in order to determine the address which contains the data
        /// that is being linked to. This generates a compatible URL needed to link to the M-Files Web site (vNext)
        /// </summary>
        /// <param name="objVerEx">The object and version identifier.</param>
        /// <param name="specificVersion">True to create a link to the specific version, false to create a link to the latest version.</param>
        /// <returns>
        /// A URL that should point to the object version referenced by the ObjVerEx object. 
        /// Unlike server events that push data back to the user interface via a LinkFragment attribute, external 
        /// URLs are pushed onto the M-Files client start page, meaning that an external URL must be able to point 
        /// to the object version specified even without there being an opportunity to push a LinkFragment for the 
        /// object version earlier in the session. You can't for example not send an email containing a link to an 
        /// object version that has not yet been viewed. Unlike with the desktop client a LinkFragment must be sent  
        /// with the URL to enable M-Files Web to display the object version at the external URL, which is why 
        /// this is considered an advanced function and requires the overload that takes objIdentity as a parameter.
        /// </returns>
        /// <remarks>
        /// Note that if you use the "GetMFilesUrlForObject" or "GetMFilesLinkForObject" methods on VaultObjectOperations, some parameters 
        /// passed to the method may be left out of the entries added to the Transaction dictionary (based on context information from the current 
        /// operation). This applies only to "specificVersion".
        /// </remarks>
        public static string GetObjectUrlForVnextWeb(ObjVerEx objVerEx, bool specificVersion = false)
        {
            // Trim URL slashes form our base URL:
            string baseURL = GetBaseUrlForVnextWebAccess(objVerEx.Vault)?.TrimEnd(new char[] { '/' });
            // Unlike the classic web address, the vault GUID is passed as returned, braces
            // included, which the vNext route expects.
            string vaultGuid = objVerEx.Vault.GetGUID();
            string objectGuid = objVerEx.Info.ObjectGUID.Trim(new char[] { '{', '}' });
            // For example, version 3 with specificVersion gives ".../objects/{guid}/3", otherwise
            // ".../objects/{guid}/latest".
            string version = specificVersion ? objVerEx.Version.ToString() : "latest";
            // A missing or blank vNext base address yields an empty string, not a partial URL.
            if (String.IsNullOrWhiteSpace(baseURL) == true)
                return "";
            else
                return string.Format("{0}/#/vault/{1}/objects/{2}/{3}", baseURL, vaultGuid, objectGuid, version);
        }

        /// <summary>
        /// Identifies the object version based on object type ID, object ID and version number. It also 
        /// determines whether the link should point to a specific version or to the latest version. This is all 
        /// the information that M-Files Mobile needs in order to determine the address which contains the data
        /// that is being linked to. Currently this returns the same URL as the desktop version.
        /// </summary>
        /// <param name="objVerEx">The object and version identifier.</param>
        /// <param name="specificVersion">True to create a link to the specific version, false to create a link to the latest version.</param>
        /// <param name="urlType">The type of URL to be considered.</param>
        /// <returns>
        /// A URL that should point to the object version referenced by the ObjVerEx object. 
        /// Unlike server events that push data back to the user interface via a LinkFragment attribute, external 
        /// URLs are pushed onto the M-Files client start page, meaning that an external URL must be able to point 
        /// to the object version specified even without there being an opportunity to push a LinkFragment for the 
        /// object version earlier in the session. You can't for example not send an email containing a link to an 
        /// object version that has not yet been viewed.
        /// </returns>
        /// <remarks>
        /// Note that if you use the "GetMFilesUrlForObject" or "GetMFilesLinkForObject" methods on VaultObjectOperations, some parameters 
        /// passed to the method may be left out of the entries added to the Transaction dictionary (based on context information from the current 
        /// operation). This applies only to "specificVersion".
        /// </remarks>
        public static string GetObjectUrlForMobile(ObjVerEx objVerEx, bool specificVersion = false, MFilesAPI.MFilesURLType urlType = MFilesURLType.MFilesURLTypeDefault)
        {
            // For now, try to simply imitate the desktop version...
            return GetObjectUrlForDesktop(objVerEx, specificVersion, urlType);
        }

        /// <summary>
        /// Gets the configured base URL for the M-Files Web Access deployment for the particular vault (OLD VERSION, MIGHT BE REMOVED!).
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <returns>The base URL for the M-Files Web Access for the vault.</returns>
        /// <exception cref="System.NullReferenceException">Thrown if the "vault" parameter is null.</exception>
        /// <exception cref="System.InvalidOperationException">M-Files named values storage operations are not allowed in safe mode.</exception>
        public static string GetBaseUrlForWebAccess(Vault vault)
        {
            // Reads the classic key; returns null, not an empty string, when the key is absent
            // from the namespace.
            return GetBaseUrlForWebAccess(vault, Nvs.ClassicWebKey);
        }

        /// <summary>
        /// Gets the configured base URL for the M-Files Web Access (vNext) deployment for the particular vault.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <returns>The base URL for the M-Files Web Access (vNext) for the vault.</returns>
        /// <exception cref="System.NullReferenceException">Thrown if the "vault" parameter is null.</exception>
        /// <exception cref="System.InvalidOperationException">M-Files named values storage operations are not allowed in safe mode.</exception>
        public static string GetBaseUrlForVnextWebAccess(Vault vault)
        {
            // Reads the vNext key from the same namespace as the classic address.
            return GetBaseUrlForWebAccess(vault, Nvs.WebKey);
        }

        /// <summary>
        /// Gets the configured base URL for the M-Files Web Access deployment for the particular vault.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <param name="key">The key which is being used (old / new format).</param>
        /// <returns>The base URL for the M-Files Web Access for the vault.</returns>
        /// <exception cref="System.NullReferenceException">Thrown if the "vault" parameter is null.</exception>
        /// <exception cref="System.InvalidOperationException">M-Files named values storage operations are not allowed in safe mode.</exception>
        private static string GetBaseUrlForWebAccess(Vault vault, string key)
        {
            // Check whether the named value can be found:
            NamedValues namedValues = vault.NamedValueStorageOperations.GetNamedValues(Nvs.Type, Nvs.Namespace);
            // Checking Contains first distinguishes an unset key from one set to an empty value;
            // callers treat both as "not configured" by testing IsNullOrWhiteSpace.
            if (namedValues.Contains(key))
            {
                // Return the base URL:
                return namedValues[key] as string;
            }
            else
            {
                // Return a null value to signify that no base URL is configured for M-Files Web Access.
                return null;
            }
        }

        /// <summary>
        /// Constructs a hyperlink fragment in HTML that links to an object version.
        /// </summary>
        /// <param name="objVerEx">The object version information related to the object that is linked to.</param>
        /// <param name="specificVersion">Identifies whether the link should go to a specific version, or to the latest version.</param>
        /// <returns>
        /// The HTML markup for the hyperlink.
        /// </returns>
        /// <remarks>
        /// <para>The text made a hyperlink takes the ObjVerEx's <see cref="ObjVerEx.Title"/>.</para>
        /// <para>The markup returned is for example (note: <em>vbCrLf</em> means <em>new line</em>):
        /// <code>
        /// &lt;a href="mfiles://...desktop-url..."&gt;Object name&lt;/a&gt; (links: 
        /// &lt;a href="mfiles://...desktop-url..."&gt;Desktop client&lt;/a&gt; | 
        /// &lt;a href="https://...web-url-new-ui..."&gt;Web client&lt;/a&gt;) vbCrLf 
        /// &lt;a href="https://...web-url-classic...."&gt;(classic UI)&lt;/a&gt; | 
        /// &lt;a href="https://...mobile-url..."&gt;Mobile&lt;/a&gt;
        /// </code>
        /// </para>
        /// </remarks>
        public static string GetHyperlinkFragmentHtml(ObjVerEx objVerEx, bool specificVersion = false)
        {
            // Set up the URLs we need:
            var links = GetLinksByPlatform
            (
                objVerEx,
                specificVersion: specificVersion,
                desktop: true, web: true, mobile: true, classicWeb: true
            );

            // Construct additional links:
            var additionalLinksMarkup = string.Join(Resources.TextResources.PlatformUrlListSeparatorHtml, links
                .Where(kvp => string.IsNullOrWhiteSpace(kvp.Value) == false)
                .Select(kvp => string.Format(@"<a href=""{0}"">{1}</a>", kvp.Value, HttpUtility.HtmlEncode(kvp.Key)))
                .ToArray()
            );

            // Construct the main link (desktop client link), and then create the whole HTML:
            var mainLink = links[Resources.TextResources.PlatformNameDesktop];
            // Only the title is HTML-encoded; the URL is inserted into the href as returned by the
            // API.
            var mainLinkMarkUp = string.Format(@"<a href=""{0}"">{1}</a>", mainLink, HttpUtility.HtmlEncode(objVerEx.Title));
            // ObjectUrlListHtml must contain two placeholders: {0} for the main title link and {1}
            // for the joined platform links.
            return string.Format(Resources.TextResources.ObjectUrlListHtml, mainLinkMarkUp, additionalLinksMarkup);
        }

        /// <summary>
        /// Gets the hyperlink fragment for an object in plain text format.
        /// </summary>
        /// <param name="objVerEx">The object version.</param>
        /// <param name="specificVersion">Whether a specific version should be retrieved [True], or the latest version should be retrieved [False].</param>
        /// <returns>The hyperlink fragment.</returns>
        public static string GetHyperlinkFragmentPlain(ObjVerEx objVerEx, bool specificVersion = false)
        {
            // Set up the URLs we need:
            var links = GetLinksByPlatform
            (
                objVerEx,
                specificVersion: specificVersion,
                desktop: true, web: true, mobile: true, classicWeb: true
            );

            // Construct additional links:
            var additionalLinks = string.Join(Resources.TextResources.PlatformUrlListSeparatorPlain, links
                .Where(kvp => string.IsNullOrWhiteSpace(kvp.Value) == false)
                .Select(kvp => string.Format(Resources.TextResources.PlatformUrlFormat, kvp.Key, kvp.Value))
                .ToArray()
            );

            // Create the markup:
            return string.Format(Resources.TextResources.ObjectUrlListPlain, objVerEx.Title, additionalLinks);
        }

        /// <summary>
        /// Gets a dictionary which contains all URLs that the object version can be linked with.
        /// </summary>
        /// <param name="objVerEx">The object version information.</param>
        /// <param name="specificVersion">Whether to consider the specific version or the latest version of the object only.</param>
        /// <param name="desktop">Whether to include the desktop link.</param>
        /// <param name="mobile">Whether to include the mobile link.</param>
        /// <param name="classicWeb">Whether to include the classic web link.</param>
        /// <param name="web">Whether to include the (vNext) web link.</param>
        /// <returns>The dictionary of URLs.</returns>
        private static Dictionary<string, string> GetLinksByPlatform(
            ObjVerEx objVerEx,
            bool specificVersion,
            bool desktop = false,
            bool mobile = false,
            bool classicWeb = false,
            bool web = false)
        {
            // Start creating the dictionary, in the order we want to see the links in:
            var linkDictionary = new Dictionary<string, string>();
            // Dictionary insertion order is relied on for the display order of the links, so
            // desktop, web, mobile and classic web must be added in this sequence.
            if (desktop)
            {
                linkDictionary[Resources.TextResources.PlatformNameDesktop] = GetObjectUrlForDesktop(objVerEx, specificVersion: specificVersion);
            }

            if (web)
            {
                // The "Web" entry is the vNext client; the classic client is added under its own
                // name below.
                linkDictionary[Resources.TextResources.PlatformNameWeb] = GetObjectUrlForVnextWeb(objVerEx, specificVersion: specificVersion);
            }

            if (mobile)
            {
                // The mobile link currently equals the desktop link, so both entries carry the
                // same URL.
                linkDictionary[Resources.TextResources.PlatformNameMobile] = GetObjectUrlForMobile(objVerEx, specificVersion: specificVersion);
            }

            if (classicWeb)
            {
                // The classic web entry may be an empty string; the fragment builders filter out
                // blank values rather than this method.
                linkDictionary[Resources.TextResources.PlatformNameClassicWeb] = GetObjectUrlForClassicWeb(objVerEx, specificVersion: specificVersion);
            }

            // Return the dictionary.
            return linkDictionary;
        }

        /// <summary>
        /// Gets an M-Files link for a given object version, in M-Files format.
        /// </summary>
        /// <param name="objVerEx">The object version information.</param>
        /// <param name="specificVersion">True to link to the specific version of the object, False to link to the "latest" version.</param>
        /// <returns>The M-Files link in M-Files format.</returns>
        public static string GetMFilesLink(ObjVerEx objVerEx, bool specificVersion = false)
        {
            // The file part is set to "latest" so the link resolves the object itself rather than
            // a particular file version; only the ObjVer carries the version.
            ObjOrFileVer objOrFileVer = new ObjOrFileVerClass()
            {
                ObjVer = objVerEx.ObjVer,
                FileVer = new FileVerClass()
                {
                    Type = MFFileVerVersionType.MFFileVerVersionTypeLatest
                }
            };

            // specificVersion decides whether the returned link pins the ObjVer's version or
            // follows the latest one.
            return objVerEx.Vault.ObjectOperations.GetLinkURLForObjectOrFile(objOrFileVer, specificVersion, MFilesURLType.MFilesURLTypeDefault);
        }

        /// <summary>
        /// Gets a HTML hyperlink to an object version.
        /// </summary>
        /// <param name="objVerEx">The object version information.</param>
        /// <param name="specificVersion">True to link to the specific version of the object, False to link to the "latest" version.</param>
        /// <returns>The M-Files title text.</returns>
        public static string GetNameWithHtmlLink(ObjVerEx objVerEx, bool specificVersion = false)
        {
            string mfLink = GetMFilesLink(objVerEx, specificVersion);
            // The title is HTML-encoded but the link is inserted into the href unencoded.
            return "<a href=\"" + mfLink + "\">" + HttpUtility.HtmlEncode(objVerEx.Title) + "</a>";
        }

        /// <summary>
        /// Gets a plain text M-Files URL to an object version.
        /// </summary>
        /// <param name="objVerEx">The object version information.</param>
        /// <param name="specificVersion">True to link to the specific version of the object, False to link to the "latest" version.</param>
        /// <returns>The M-Files title text and M-Files URL.</returns>
        public static string GetNameAndSeparateLink(ObjVerEx objVerEx, bool specificVersion = false)
        {
            string mfLink = GetMFilesLink(objVerEx, specificVersion);
            // Title and link are separated by CRLF, so the result spans two lines in plain-text
            // mail.
            return objVerEx.Title + "\r\n" + mfLink;
        }

        /// <summary>
        /// Sets the CanonicalBaseURL and CanonicalBaseURLvNext Named Values on the M-Files.Core.
        /// WebConfiguration NVS namespace.
        /// </summary>
        /// <param name="vault">The vault where the configuration will be set.</param>
        /// <param name="webUrl">The vNext M-Files Web URL. Stored in the "M-Files.Core.
        /// WebConfiguration" namespace.</param>
        /// <param name="classicWebUrl">The old M-Files Web Access URL. Stored in the "M-Files.Core.
        /// WebConfiguration" namespace.</param>
        /// <exception cref="System.InvalidOperationException">M-Files named values storage operations 
        /// are not allowed in safe mode.</exception>
        public static void SetBaseUrls(Vault vault, string webUrl, string classicWebUrl)
        {
            // Both keys are always written together; passing null for one of them still writes
            // that key.
            NamedValues namedValues = new NamedValuesClass
            {
                [Nvs.WebKey] = webUrl,
                [Nvs.ClassicWebKey] = classicWebUrl
            };

            // This replaces the values for both keys in the web configuration namespace; readers
            // of either base address see the change on their next call.
            vault.NamedValueStorageOperations.SetNamedValues(Nvs.Type, Nvs.Namespace, namedValues);
        }

        /// <summary>
        /// Defines whether to use the old or the new Link Fragment Combo. The result is cached after the first call.
        /// </summary> 
        /// <param name="vault">The vault.</param>
        /// <returns>True if the old Link Fragment Combo should be used, otherwise false.</returns>
        /// <exception cref="System.NullReferenceException">Thrown if the "vault" parameter is null.</exception>
        /// <exception cref="System.InvalidOperationException">M-Files named values storage operations are not allowed in safe mode.</exception>
        public static bool CanUseOldLinkFragmentCombo(Vault vault)
        {
            // Once any call has computed the flag, later calls return the cached value without
            // reading the vault, even for a different vault.
            if (canUseOldLinkFragmentCombo != null)
                return Convert.ToBoolean(canUseOldLinkFragmentCombo);

            object settingsValue = null;
            // The settings are read from the custom system configuration namespace
            // "M-Files.Settings" under the key "configuration", expected to hold JSON text.
            bool transactionVariableExists = MFUtils.TryGetTransactionVariable(vault, MFNamedValueType.MFSystemConfigurationCustomNamedValueType, "M-Files.Settings", "configuration", out settingsValue);

            // The settings value / flag has been found.
            if (settingsValue != null && transactionVariableExists == true)
            {
                // Parsing throws on malformed JSON, and the cache stays unset so the next call
                // will try again.
                JObject settingsValueAsObject = JObject.Parse(settingsValue.ToString());
                foreach (var v in settingsValueAsObject)
                {
                    // Retrieve the settings value MFServer - NotificationGenerator - UseOldLinkFragmentCombo.
                    if (v.Key == "MFServer")
                    {
                        // Looks up the path MFServer.NotificationGenerator; the loop only ensures
                        // a top-level "MFServer" key exists before this lookup.
                        JToken mfServer = settingsValueAsObject.SelectToken(string.Join(".", "MFServer", "NotificationGenerator"));
                        if (mfServer != null)
                        {
                            // A missing UseOldLinkFragmentCombo token gives null, which
                            // Convert.ToBoolean turns into false.
                            JToken useOldLinkFragmentCombo = mfServer["UseOldLinkFragmentCombo"];

                            // Check web server url from named values
                            var vNextWebServerUrl = GetBaseUrlForVnextWebAccess(vault);
                            
                            // If flag UseOldLinkFragmentCombo is true, use old Link Fragment Combo.
                            // or if vNext URL is not set.
                            if ((Convert.ToBoolean(useOldLinkFragmentCombo) == true || string.IsNullOrWhiteSpace(vNextWebServerUrl)) )
                            {
                                // Old style is chosen when the flag is true or no vNext base
                                // address is configured, because new-style links need that
                                // address.
                                canUseOldLinkFragmentCombo = true;
                                return true;
                            }
                        }
                    }
                }
            }

            // Flag UseOldLinkFragmentCombo is false, use new Link Fragment Combo.
            //  or the flag wasn't found in configurations.
            canUseOldLinkFragmentCombo = false;
            // Reached when the settings are absent, lack the NotificationGenerator section, or the
            // flag is false with a vNext address set; this result is cached too.
            return false;
        }
    }
}

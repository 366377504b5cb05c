using SolviVio.Configuration;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.JsonAdaptor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace SolviVio.Configuration
{
	/// <summary>
	/// An object that helps to secure your configuration from unauthorized use
	/// </summary>
	public class SecuritySettings<TConfig> where TConfig : class, new()
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="SecuritySettings&lt;TConfig&gt;"/> class.
		/// </summary>
		/// <param name="defaultUserLevel">Describes the default required permission level to edit a section of configuration without a defined security attribute</param>
		public SecuritySettings(SecurityAttribute.UserLevel defaultUserLevel = SecurityAttribute.UserLevel.VaultAdmin)
		{
			// Members without their own SecurityAttribute inherit this level through the root of
			// the recursive path walk.
			defaultRequiredUserLevel = defaultUserLevel;
		}

		private SecurityAttribute.UserLevel defaultRequiredUserLevel;

		/// <summary>
		/// Holds JSONPath-style paths ("['A']['B'][*]['C']") collected from DataMember attributes;
		/// "[*]" marks a collection step that is expanded per element later.
		/// </summary>
		private class PathContainer
		{
			public List<string> PasswordPaths { get; set; } = new List<string>();

			public List<string> SysAdminPaths { get; set; } = new List<string>();

			public List<string> SysAdminLeafObjectPaths { get; set; } = new List<string>();
		}

		private const string ArrayMarker = "[*]";
		private const string PasswordDisplayValue = "****";

		/// <summary>
		/// Instance-level cache keyed by type; since TConfig is fixed per instance it only ever
		/// holds one entry, and it is not synchronized for concurrent callers.
		/// </summary>
		private Dictionary<Type, PathContainer> cachedSecurityJsonPathsByType = new Dictionary<Type, PathContainer>();

		private PathContainer GetSecurityAttributeJsonPaths()
		{
			// Checks for a previously cached security JSON config
			if (cachedSecurityJsonPathsByType.ContainsKey(typeof(TConfig)))
			{
				return cachedSecurityJsonPathsByType[typeof(TConfig)];
			}

			// Prepares storage for new security JSON config
			PathContainer pathContainer = new PathContainer();
			List<Type> recursiveTree = new List<Type>();
			GetSecurityAttributeJsonPathsImpl(
				typeof(TConfig),
				ref pathContainer,
				"",
				recursiveTree,
				defaultRequiredUserLevel);

			// Caches the new security JSON config
			cachedSecurityJsonPathsByType[typeof(TConfig)] = pathContainer;
			return pathContainer;
		}


		/// <summary>
		/// Walks the DataMember members of objType and appends the JSON path of every SystemAdmin
		/// or password member to pathContainer. A child without a SecurityAttribute takes its
		/// parent's ChangeBy, so a SystemAdmin object also protects everything beneath it.
		/// </summary>
		private void GetSecurityAttributeJsonPathsImpl(
			Type objType,
			ref PathContainer pathContainer,
			string path,
			List<Type> recursiveTree,
			SecurityAttribute.UserLevel parentSecurityLevel)
		{
			// Checks through properties that are also DataMembers
			BindingFlags flags = BindingFlags.Instance |
				BindingFlags.Public |
				BindingFlags.NonPublic;
			foreach (MemberInfo info in objType.GetMembers(flags))
			{
				if (info.MemberType == MemberTypes.Property || info.MemberType == MemberTypes.Field)
				{
					// Only DataMember members take part, and the serialized Name wins over the CLR
					// name so the paths match the stored JSON. Members marked MFSkip or
					// IgnoreDataMember are skipped even if they are data members.
					DataMemberAttribute dataMemberAttribute = info.GetCustomAttribute(typeof(DataMemberAttribute), true) as DataMemberAttribute;
					if (dataMemberAttribute != null &&
						info.GetCustomAttributes(typeof(MFSkipAttribute), true).Length == 0 &&
						info.GetCustomAttributes(typeof(IgnoreDataMemberAttribute), true).Length == 0)
					{
						// Get the path of the current element
						string elName = string.IsNullOrEmpty(dataMemberAttribute.Name) ? info.Name : dataMemberAttribute.Name;
						string curPath = (string.IsNullOrEmpty(path) ? "" : path) + "['" + elName + "']";

						// Refine the security attribute of the object's security attribute
						SecurityAttribute securityAttribute = info.GetCustomAttribute(typeof(SecurityAttribute), true) as SecurityAttribute;
						if (securityAttribute == null)
						{
							// A fresh attribute carries the parent's level, so the restriction
							// flows downward; its IsPassword is left at its default, so the
							// password flag does not flow down.
							securityAttribute = new SecurityAttribute();
							securityAttribute.ChangeBy = parentSecurityLevel;
						}

						// Are we looking for SysAdmins here?
						if (securityAttribute.ChangeBy == SecurityAttribute.UserLevel.SystemAdmin)
						{
							pathContainer.SysAdminPaths.Add(curPath);
						}

						// Is a password here?
						if (securityAttribute.IsPassword)
						{
							pathContainer.PasswordPaths.Add(curPath);
						}

						// Fetch type of the data member
						Type subType;
						if (info.MemberType == MemberTypes.Property)
						{
							subType = (info as PropertyInfo).PropertyType;
						}
						else
						{
							subType = (info as FieldInfo).FieldType;
						}

						if (securityAttribute.ChangeBy == SecurityAttribute.UserLevel.SystemAdmin &&
							(subType == typeof(MFIdentifier) || subType == typeof(TypedValueJA)))
						{
							pathContainer.SysAdminLeafObjectPaths.Add(curPath);
						}

						// If we are an object, we can try to go deeper (unless it's the wrong type)
						if (subType != typeof(string) &&
							subType != typeof(MFIdentifier) &&
							subType != typeof(TypedValueJA))
						{
							// For collections the walk continues into the element type. For
							// example, List<Foo> yields Foo and the path gains "[*]". A string is
							// excluded earlier so it is not treated as IEnumerable<char>.
							IEnumerable<Type> subInterfaces = GetGenericIEnumerables(subType);
							bool isTruthfulIEnumerable = subInterfaces.Any();
							if (isTruthfulIEnumerable)
							{
								subType = subInterfaces.FirstOrDefault();
							}

							List<Type> newRecursiveTree = new List<Type>(recursiveTree);
							newRecursiveTree.Add(subType);
							// Stops recursion once the same type appears more than 10 times on the
							// current branch, so self-referencing config types end instead of
							// overflowing the stack.
							int typeCount = newRecursiveTree.Count(t => t == subType);
							if (typeCount <= 10)
							{
								string curResultPath = (string.IsNullOrEmpty(path) ? "" : path) + "['" + elName + "']";
								if (isTruthfulIEnumerable)
								{
									curResultPath += ArrayMarker;
								}

								GetSecurityAttributeJsonPathsImpl(
									subType,
									ref pathContainer,
									curResultPath,
									newRecursiveTree,
									securityAttribute.ChangeBy);
							}
						}
					}
				}
			}
		}

		private IEnumerable<Type> GetGenericIEnumerables(Type type)
		{
			return type.GetInterfaces()
				.Where(t => t.IsGenericType == true
					&& t.GetGenericTypeDefinition() == typeof(IEnumerable<>))
				.Select(t => t.GetGenericArguments()[0]);
		}




		/// <summary>
		/// Replaces every non-empty password value, including those inside each array element, with
		/// the display mask. Empty or missing passwords stay as they are, so the client can tell
		/// they are unset.
		/// </summary>
		private string ErasePasswords(
			JObject json,
			List<string> passwordPaths)
		{
			// Loop through the passwords and erase their values
			foreach (string passwordPath in ArrayToUniquePaths(passwordPaths, json, null))
			{
				JToken jToken = json.SelectToken(passwordPath);
				if (jToken != null &&
					!string.IsNullOrEmpty(jToken.Value<string>()))
				{
					jToken.Replace(PasswordDisplayValue);
				}
			}
			return json.ToString();
		}


		/// <summary>
		/// Enforces the security attribute. Some password fields will be replaced or {reset} into an empty field. If user level is not SystemAdmin, then SysAdmin paths will be restricted for modifications.
		/// </summary>
		/// <param name="context">The request context used to resolve the user level.</param>
		/// <param name="oldJson">The currently stored configuration.</param>
		/// <param name="newJson">The configuration to be saved.</param>
		public string EnforceSecurityAttribute(IConfigurationRequestContext context, JObject oldJson, ref JObject newJson)
		{
			SecurityAttribute.UserLevel userLevel = SecurityAttribute.ResolveUserLevel(context);
			return EnforceSecurityAttribute(userLevel, oldJson, ref newJson);
		}

		/// <summary>
		/// Enforces the security attribute. Some password fields will be replaced or {reset} into an empty field. If user level is not SystemAdmin, then SysAdmin paths will be restricted for modifications.
		/// </summary>
		/// <param name="userLevel">The user level of the saving user.</param>
		/// <param name="oldJson">The currently stored configuration.</param>
		/// <param name="newJson">The configuration to be saved.</param>
		public string EnforceSecurityAttribute(SecurityAttribute.UserLevel userLevel, JObject oldJson, ref JObject newJson)
		{
			// Determine what the new JSON will be
			string resultJson = newJson.ToString(Formatting.None);

			// See if we have any special data that requires post processing
			PathContainer securityAttributePaths = GetSecurityAttributeJsonPaths();
			// Skips parsing and rewriting when the config type has no protected paths at all; the
			// input is then returned only reformatted.
			if (securityAttributePaths.PasswordPaths.Any() || securityAttributePaths.SysAdminPaths.Any())
			{
				resultJson = SecurityCheckForSaving(
					userLevel,
					oldJson,
					ref newJson,
					securityAttributePaths);
			}

			// Return the cleaned JSON
			return resultJson;
		}



		/// <summary>
		/// Rewrites newJson in place and returns it. A password sent as "&lt;reset&gt;" becomes
		/// empty, and one sent as empty or as the mask keeps the stored value. Below SystemAdmin,
		/// any change to a SystemAdmin leaf throws.
		/// </summary>
		private string SecurityCheckForSaving(
			SecurityAttribute.UserLevel userLevel,
			JObject oldJson,
			ref JObject newJson,
			PathContainer pathContainer)
		{
			// Restore previous values for some password paths
			foreach (string passwordPath in ArrayToUniquePaths(pathContainer.PasswordPaths, oldJson, newJson))
			{
				// Compare old and new values
				JToken newJsonToken = newJson.SelectToken(passwordPath);
				JToken oldJsonToken = oldJson.SelectToken(passwordPath);

				// If there were changes, check for new values
				if (newJsonToken != null &&
					oldJsonToken != null)
				{
					// Compare the same values. If they mismatch, use the new one
					string newValue = newJsonToken.Value<string>();
					// Equal values need no action; a different value other than the two special
					// inputs is kept as the new password.
					if (newValue != oldJsonToken.Value<string>())
					{
						// Search if there are resets, and replace with the 
						// empty value
						if (newValue == "<reset>")
						{
							newJsonToken.Replace(String.Empty);
						}

						// If the password is same or new value is nothing
						// (don't change value policy), swap to old one.
						else if (string.IsNullOrEmpty(newValue) ||
							newValue == PasswordDisplayValue)
						{
							newJsonToken.Replace(oldJsonToken);
						}

						// Otherwise save the new password

					}

				}
			}

			// Restore previous values of SysAdmin paths. Security exception will be thrown if not success!
			if (userLevel < SecurityAttribute.UserLevel.SystemAdmin)
			{
				foreach (string sysAdminPath in ArrayToUniquePaths(pathContainer.SysAdminPaths, oldJson, newJson))
				{
					JToken newJsonToken = newJson.SelectToken(sysAdminPath);
					JToken oldJsonToken = oldJson.SelectToken(sysAdminPath);

					// Check that the changes are not only object -> array, array->object or complex object->data ojbect 
					bool validateObjectTypeChange = false;

					if (newJsonToken == null &&
						oldJsonToken != null ||
						newJsonToken != null &&
						oldJsonToken == null)
					{
						validateObjectTypeChange = true;
					}
					else if (newJsonToken != null)
					{
						if (newJsonToken.Type != JTokenType.Object &&
							newJsonToken.Type != JTokenType.Array)
						{
							validateObjectTypeChange = true;
						}
						else
						{

							if (newJsonToken.Type == JTokenType.Array)
							{
								if (newJsonToken.First == null ||
									newJsonToken.First.Type != JTokenType.Object)
								{
									validateObjectTypeChange = true;
								}
							}

							//we could use JToken.Value(), but something is unhappy
							if (newJsonToken.Type == JTokenType.Object &&
								pathContainer.SysAdminLeafObjectPaths.Contains(Regex.Replace(sysAdminPath, @"\[\?\(@\.arrayElementGuid=='[^']*'\)\]", ArrayMarker)))
							{
								validateObjectTypeChange = true;
							}
						}
					}

					// Check if the values are not equal and throw a security exception 	
					if (validateObjectTypeChange)
					{
						// The comparison uses serialized text, so a reformatted but equal value
						// passes and any real edit fails.
						if (newJsonToken?.ToString() != oldJsonToken?.ToString())
						{
							// Change array syntax
							string sysAdminString = Regex.Replace(sysAdminPath, @"\[[^'][^\]]+[^']\]", "[]");

							// Change ['Object'] syntax > .Object
							sysAdminString = Regex.Replace(sysAdminString, @"\['(.*?)'\]", ".$1");
							if (sysAdminString.IndexOf('.') == 0)
							{
								sysAdminString = sysAdminString.Substring(1);
							}

							// Throw the exception
							throw new Exception(string.Format(SolviVio.Configuration.Resources.TextResources.SystemAdminNeededToSaveConfiguration, sysAdminString));
						}
					}
				}
			} //end: if (userLevel < ULSystemAdmin)

			return newJson.ToString(Formatting.None);
		}


		/// <summary>
		/// Converts array path into unique paths
		/// </summary>
		/// <param name="sourcePaths">Paths that may contain array markers.</param>
		private IEnumerable<string> ArrayToUniquePaths(
			List<string> sourcePaths,
			JObject oldJson,
			JObject newJson)
		{
			// the array path solution:
			// 1. Is there an array marker in this path?
			// 2. If not, then we don't need to process this path
			// If there is:
			// 3. If the array object contains arrayElementGuid, then use it. Otherwise, generate one for every object.
			// 4. Generate new path instances for every unique array item. 
			// 5. Recursive to each new path instance.

			List<string> infectedPaths = new List<string>();

			// To prevent select tokens to do everything the same task repeatedly
			Dictionary<string, List<string>> oldCache = new Dictionary<string, List<string>>();
			Dictionary<string, List<string>> newCache = new Dictionary<string, List<string>>();

			foreach (string path in sourcePaths)
			{
				if (oldJson != null)
				{
					infectedPaths = infectedPaths.Union(PathToUnique(path, oldJson, oldCache)).ToList();
				}
				if (newJson != null)
				{
					infectedPaths = infectedPaths.Union(PathToUnique(path, newJson, newCache)).ToList();
				}
			}

			return infectedPaths;
		}

		/// <summary>
		/// Lazily resolves the first "[*]" in the path against json, then recurses on the rest, so
		/// nested arrays expand fully. The cache is per document, so one document's GUIDs are never
		/// used to query the other.
		/// </summary>
		private IEnumerable<string> PathToUnique(string propertyPath, JObject json, Dictionary<string, List<string>> valueCache)
		{
			int arrayIndex = propertyPath.IndexOf(ArrayMarker);

			//value is not part of an array/collection. Return as is.
			if (arrayIndex < 0)
			{
				yield return propertyPath;
				yield break;
			}

			string instanceObjectPath = propertyPath.Substring(0, arrayIndex);

			if (valueCache.ContainsKey(instanceObjectPath))
			{
				foreach (string cachedInstance in valueCache[instanceObjectPath])
				{
					var newPropertyPath = cachedInstance + propertyPath.Substring(arrayIndex + ArrayMarker.Length);
					foreach (string value in PathToUnique(newPropertyPath, json, valueCache))
						yield return value;
				}
			}
			else
			{
				valueCache.Add(instanceObjectPath, new List<string>());

				// Elements without values are skipped. A non-object element would fail the JObject
				// cast in the loop.
				var tokens = json.SelectTokens(instanceObjectPath + ArrayMarker).Where(t => t.HasValues);

				foreach (JObject token in tokens)
				{
					// Elements are addressed by a stable GUID filter instead of an index, so
					// reordering or inserting items between the old and new document still pairs
					// the same element. Missing GUIDs are written into the element and then
					// persist when it is saved.
					var arrayElementGuid = token.SelectToken("arrayElementGuid");
					if (arrayElementGuid == null)
					{
						token.Add("arrayElementGuid", Guid.NewGuid().ToString());
						arrayElementGuid = token.SelectToken("arrayElementGuid");
					}
					string arrayInstancePath = instanceObjectPath + $"[?(@.{"arrayElementGuid"}=='{arrayElementGuid.Value<string>()}')]";
					valueCache[instanceObjectPath].Add(arrayInstancePath);

					// 3 is ArrayMarker.Length.
					var newPropertyPath = arrayInstancePath + propertyPath.Substring(arrayIndex + 3);
					foreach (string value in PathToUnique(newPropertyPath, json, valueCache))
						yield return value;
				}
			}
		}




		/// <summary>
		/// Strips passwords from the given config JSON, and replaces them with *****.
		/// </summary>
		/// <param name="context">The request context used to resolve the user level.</param>
		/// <param name="configurationJson">The configuration JSON.</param>
		/// <returns>The configuration JSON without passwords.</returns>
		public string StripPasswords(IConfigurationRequestContext context, JObject configurationJson)
		{
			SecurityAttribute.UserLevel userLevel = SecurityAttribute.ResolveUserLevel(context);
			return StripPasswords(userLevel, configurationJson);
		}




		/// <summary>
		/// Strips passwords from the given config JSON, and replaces them with *****.
		/// </summary>
		/// <param name="userLevel">The user level of the requesting user.</param>
		/// <param name="configurationJson">The configuration JSON.</param>
		/// <returns>The configuration JSON without passwords.</returns>
		public string StripPasswords(SecurityAttribute.UserLevel userLevel, JObject configurationJson)
		{
			// Determine what the client origin sent as result, in case the config can't be used (i.e. security exception)
			string resultJson = configurationJson?.ToString(Formatting.None);

			// See if we have any special data that requires post processing
			PathContainer securityAttributePaths = GetSecurityAttributeJsonPaths();
			// Without a loaded configuration, only a SystemAdmin gets the raw input (null) back;
			// other users get the invalid-configuration text instead.
			if (securityAttributePaths.PasswordPaths.Any())
			{
				// Process passwords only if we have the configuration loaded and running
				if (configurationJson != null)
				{
					// Clean passwords
					resultJson = ErasePasswords(configurationJson, securityAttributePaths.PasswordPaths);
				}
				// Otherwise, we are not able to return back the configuration for saving
				else if (userLevel != SecurityAttribute.UserLevel.SystemAdmin)
				{
					// Throw a generic exception to the client origin
					return SolviVio.Configuration.Resources.TextResources.InvalidConfigurationJson;
				}
			}

			// Return the cleaned JSON
			return resultJson;
		}


	}
}

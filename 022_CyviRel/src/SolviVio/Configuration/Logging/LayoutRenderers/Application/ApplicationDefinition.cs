using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SolviVio.Configuration.Logging.LayoutRenderers.Application
{
	/// <summary>
	/// Parser for reading the application defintion.
	/// </summary>
	public class ApplicationDefinition
	{
		/// <summary>
		/// Holds the application definition.
		/// </summary>
		private readonly ApplicationDefinitionData data = null;

		/// <summary>
		/// With no path, "appdef.xml" in the working directory is tried first, then the same file
		/// next to this assembly. An explicit path is used exactly as given.
		/// </summary>
		private ApplicationDefinition(string appDefPath = null)
		{
			/* Explanation on the logic: 
			 * If the user passed value isn't blank and exists 
			 *	then we will take the user defined path; 
			 * else 
			 *	the same directory where this assembly is located will be used.
			 */
			var currentAppFilePath = @"appdef.xml";

			// When appDefPath is non-null the else branch keeps it unchanged.
			if (appDefPath == null && !File.Exists(currentAppFilePath))
				currentAppFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), currentAppFilePath);
			else
				currentAppFilePath = appDefPath ?? currentAppFilePath;

			// A missing file leaves data null, and every static property then returns null.
			if (File.Exists(currentAppFilePath))
			{
				// XmlSerializer calls ReadXml on the IXmlSerializable data class below. Format
				// errors in the guid, version or boolean values throw here. The StreamReader is
				// never disposed, so the file handle stays open until it is finalized.
				data = (ApplicationDefinitionData)new XmlSerializer
				(
					typeof(ApplicationDefinitionData),
					new XmlRootAttribute(ApplicationDefinitionData.ElementNames.Root) // Represents the root element name of the xml document.
				)
				.Deserialize
				(
					new StreamReader(appDefPath ?? currentAppFilePath)
				);
			}
		}

		/// <summary>
		/// Refreshes the application definition data based on the path of the appdef.
		/// </summary>
		/// <param name="appDefPath">Path of the application manifest (appdef.xml).</param>
		/// <exception cref="FileNotFoundException">If appdef.xml file doesn't exist.</exception>
		public static void LoadFromAppDef(string appDefPath)
		{
			// Checked here because the constructor silently leaves data null when the file is
			// missing.
			if (File.Exists(appDefPath) == false)
				throw new FileNotFoundException(@"File not found, """ + appDefPath + @""".");

			// Replaces the shared instance; readers of the static properties see either the old or
			// the new definition, never a partial one.
			instance = new ApplicationDefinition(appDefPath);
		}



		/// <summary>
		/// Loaded in the type initializer, so a failed parse of the default appdef.xml surfaces as
		/// a TypeInitializationException.
		/// </summary>
		private static ApplicationDefinition instance = new ApplicationDefinition();

		/// <summary>
		/// Gets the instance.
		/// </summary>
		public static ApplicationDefinition Instance
		{
			get
			{
				return instance;
			}
		}



		/// <summary>
		/// Gets the vault application guid.
		/// </summary>
		public static Guid? Guid
		{
			get
			{
				return instance?.data?.Guid;
			}
		}

		/// <summary>
		/// Gets the master application guid.
		/// </summary>
		public static Guid? MasterApplicationGuid
		{
			get
			{
				return instance?.data?.MasterApplicationGuid;
			}
		}

		/// <summary>
		/// Gets if this application is compatible to run on multiple servers.
		/// </summary>
		public static bool? MultiServerCompatible
		{
			get
			{
				return instance?.data?.MultiServerCompatible;
			}
		}

		/// <summary>
		/// Gets the name of the vault application.
		/// </summary>
		public static string Name
		{
			get
			{
				return instance?.data?.Name;
			}
		}

		/// <summary>
		/// Gets the description of the vault application.
		/// </summary>
		public static string Description
		{
			get
			{
				return instance?.data?.Description;
			}
		}

		/// <summary>
		/// Gets the name of the author of this vault application.
		/// </summary>
		public static string Publisher
		{
			get
			{
				return instance?.data?.Publisher;
			}
		}

		/// <summary>
		/// Gets the copyright of this vault application.
		/// </summary>
		public static string Copyright
		{
			get
			{
				return instance?.data?.Copyright;
			}
		}

		/// <summary>
		/// Gets the version of this vault application.
		/// </summary>
		public static Version Version
		{
			get
			{
				return instance?.data?.Version;
			}
		}

		/// <summary>
		/// Gets the required M-Files version to run this vault application.
		/// </summary>
		public static Version RequiredMFilesVersion
		{
			get
			{
				return instance?.data?.RequiredMFilesVersion;
			}
		}

		/// <summary>
		/// Gets the extension object name for the specific schema that could be defined in the appdef.
		/// </summary>
		public static string EventHandlerExtensionObjectName
		{
			get
			{
				return instance?.data?.EventHandlerExtensionObjectName;
			}
		}



		/// <summary>
		/// Represents the class that will store the app definition.
		/// </summary>
		public class ApplicationDefinitionData : IXmlSerializable
		{
			/// <summary>
			/// Initializes a new instance of the AppDefinition class.
			/// </summary>
			public ApplicationDefinitionData()
			{
				// Defaults used when an element is absent from the file: empty GUIDs and strings,
				// null versions, and false.
				Guid = System.Guid.Empty;
				MasterApplicationGuid = System.Guid.Empty;
				Name = "";
				Description = "";
				Publisher = "";
				Copyright = "";
				Version = null;
				RequiredMFilesVersion = null;
				EventHandlerExtensionObjectName = "";
				MultiServerCompatible = false;
			}

			/// <summary>
			/// Vault application guid.
			/// </summary>
			public Guid Guid { get; private set; }
			/// <summary>
			///  Guid of the master (or original) vault application.
			/// </summary>
			public Guid MasterApplicationGuid { get; private set; }
			/// <summary>
			/// Vault application name.
			/// </summary>
			public string Name { get; private set; }
			/// <summary>
			/// Vault application description.
			/// </summary>
			public string Description { get; private set; }
			/// <summary>
			/// Vault application publisher.
			/// </summary>
			public string Publisher { get; private set; }
			/// <summary>
			/// Vault application copyright.
			/// </summary>
			public string Copyright { get; private set; }
			/// <summary>
			/// Vault application version.
			/// </summary>
			public Version Version { get; private set; }
			/// <summary>
			/// Minimum Required M-Files version.
			/// </summary>
			public Version RequiredMFilesVersion { get; private set; }
			/// <summary>
			/// Extension object name that should be used for the event handler, when using a private interface.
			/// </summary>
			public string EventHandlerExtensionObjectName { get; set; }
			/// <summary>
			/// Determines if this vault application can run on multiple M-Files servers.
			/// </summary>
			public bool MultiServerCompatible { get; set; }

			/// <inheritdoc />
			public XmlSchema GetSchema()
			{
				return null;
			}

			/// <inheritdoc />
			public void ReadXml(XmlReader reader)
			{
				// Positions the reader on the root element; the loop then reads every descendant
				// in document order.
				reader.MoveToContent();
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						var name = reader.Name;

						// The extension-object name is nested below the depth-2 check that
						// follows, so it is handled here before that check would skip it.
						if (name == ElementNames.ExtensionObjects)
						{
							/* This node will look something like this:
							 * 
							 * <extension-objects>
									<extension-object>
										<name>X-FILES</name>
									</extension-object>
								</extension-objects>
							 */

							var subReaderForExtObjs = reader.ReadSubtree();

							// Reader to keep reading until we find the following element
							if (subReaderForExtObjs.ReadToFollowing(ElementNames.ExtensionObject))
							{
								// This is the first "name" element inside the first
								// extension-object; later extension objects are ignored.
								if (subReaderForExtObjs.ReadToFollowing(ElementNames.ExtensionObjectName)) // Find the element that holds the extension object name
								{
									// Moves onto the text node so that Value holds the element's
									// text.
									if (subReaderForExtObjs.Read())  // Read the full element then
									{
										EventHandlerExtensionObjectName = subReaderForExtObjs.Value;
									}
								}

							}

							// Closing the subtree moves the outer reader past extension-objects,
							// so its inner "name" is not read again as the application name.
							subReaderForExtObjs.Close();

							continue;
						}

						// Only simple elements directly under the root that hold text are used.
						// This consumes the text node, and nested or empty elements are skipped.
						if (!reader.Read() || reader.NodeType != XmlNodeType.Text || reader.Depth != 2)
						{
							continue;
						}

						switch (name)     // Check the elment name
						{
							case ElementNames.Guid:
								{
									// Guid.Parse throws FormatException on malformed text, which
									// aborts the whole load.
									Guid = System.Guid.Parse(reader.Value);
									break;
								}

							case ElementNames.Name:
								Name = reader.Value;
								break;

							case ElementNames.Version:
								Version = new Version(reader.Value);
								break;

							case ElementNames.MasterApplicationGuid:
								MasterApplicationGuid = System.Guid.Parse(reader.Value);
								break;

							case ElementNames.Description:
								Description = reader.Value;
								break;

							case ElementNames.Publisher:
								Publisher = reader.Value;
								break;

							case ElementNames.Copyright:
								Copyright = reader.Value;
								break;

							case ElementNames.RequiredMFilesVersion:
								RequiredMFilesVersion = new Version(reader.Value);
								break;
							// Never reached for extension-objects, because that element is handled
							// and continued above.
							case ElementNames.ExtensionObjects:

								// Get the extension object
								var subReader = reader.ReadSubtree();

								// Reader to keep reading until we find the following element
								if (subReader.ReadToFollowing(ElementNames.ExtensionObject))
								{
									if (subReader.ReadToFollowing(ElementNames.ExtensionObjectName)) // Find the element that holds the extension object name
										EventHandlerExtensionObjectName = subReader.Value; // Get the value
								}
								subReader.Close();
								break;
							case ElementNames.MultiServerCompatible:
								// bool.Parse accepts only "true" or "false" (in any case) and
								// throws on any other text, such as "1".
								MultiServerCompatible = bool.Parse(reader.Value);
								break;
						}
					}
				}
			}

			/// <inheritdoc />
			public void WriteXml(XmlWriter writer)
			{
				// Only deserialization is supported; serializing this type throws.
				throw new NotImplementedException();
			}

			/// <summary>
			/// Collection of constants to work better with the element names of the application definition file.
			/// </summary>
			protected internal static class ElementNames
			{
				/// <summary>
				/// Name of the root element in the application definition.
				/// </summary>
				public const string Root = @"application";
				/// <summary>
				/// Element name of [name] element in the application definition.
				/// </summary>
				public const string Name = @"name";
				/// <summary>
				/// Element name of [version] element in the application definition.
				/// </summary>
				public const string Version = @"version";
				/// <summary>
				/// Element name of [guid] element in the application definition.
				/// </summary>
				public const string Guid = @"guid";
				/// <summary>
				/// Element name of [master-application-guid] element in the application definition.
				/// </summary>
				public const string MasterApplicationGuid = @"master-application-guid";
				/// <summary>
				/// Element name of [description] element in the application definition.
				/// </summary>
				public const string Description = @"description";
				/// <summary>
				/// Element name of [publisher] element in the application definition.
				/// </summary>
				public const string Publisher = @"publisher";
				/// <summary>
				/// Element name of [copyright] element in the application definition.
				/// </summary>
				public const string Copyright = @"copyright";
				/// <summary>
				/// Element name of [required-mfiles-version] element in the application definition.
				/// </summary>
				public const string RequiredMFilesVersion = @"required-mfiles-version";
				/// <summary>
				/// Element name of [extension-objects] element in the application definition.
				/// </summary>
				public const string ExtensionObjects = @"extension-objects";
				/// <summary>
				/// Element name of [extension-object] element in the application definition.
				/// </summary>
				public const string ExtensionObject = @"extension-object";
				/// <summary>
				/// Element name of [name] element in the application definition.
				/// 
				/// Yes this is the same as <see cref="Name"/>, but when used in the context of parsing both pieces of code can handle cases differently.
				/// </summary>
				public const string ExtensionObjectName = @"name";
				/// <summary>
				/// Element name of [multi-server-compatible] element in the application definition.
				/// </summary>
				public const string MultiServerCompatible = @"multi-server-compatible";
			}
		}
	}
}

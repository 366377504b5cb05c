using System.IO;
using System.Reflection;

namespace SolviVio.Common
{
	using System;

	/// <summary>
	/// Container for the application definition.
	/// </summary>
	public class ApplicationDefinition
	{
		private ApplicationDefinitionData data;

		/// <summary>
		/// Static default instance for static class usage.
		/// </summary>
		public static ApplicationDefinition Instance
		{
			get
			{
				return instance;
			}
		}

		/// <summary>
		/// Creates a new application definition instance bases on a file from path.
		/// </summary>
		/// <param name="appDefPath">
		/// <para>The path to the file where the details are archived.</para>
		/// <para>The default value is NULL, which results to "appdef.xml" beside of the dll.</para></param>
		private ApplicationDefinition(string appDefPath = null)
		{
			// First let's see if the user wants to use the default xml.
			var appDefFilePath = "appdef.xml";

			// Do we have custom path set?
			if (appDefPath == null)
			{
				/**
				 * In vault extensions the current folder is "%PROGRAMFILES(X86)%\M-Files\Server\VaultExtensions"
				 * While in M-Files admin service the current folder is "%PROGRAMFILES(X86)%\M-Files\Server".
				 * 
				 * We will try to wrap this log by searching for the appdef.xml in the current folder or beside of the dll
				 */
				if (!File.Exists(appDefFilePath))
				{
					// Since we didn't find it let's try to find the xml beside of the dll.
					appDefFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), appDefFilePath);
				}
			}

			// Since we are only going to read, we can use simple Stream reader.
			var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ApplicationDefinitionData), new System.Xml.Serialization.XmlRootAttribute("application"));
			// An explicit path is used as given. Otherwise a relative "appdef.xml" is resolved
			// against the working directory, or next to the assembly if it is not there. The
			// reader is never disposed, so the file handle stays open until it is finalized.
			this.data = (ApplicationDefinitionData)serializer.Deserialize(new System.IO.StreamReader(appDefPath ?? appDefFilePath));
		}

		/// <summary>
		/// Loads the application details from a specific file.
		/// </summary>
		/// <param name="appDefPath">The path to the file where the details are archived.</param>
		/// <exception cref="System.IO.FileNotFoundException">This exception will be thrown in case the defined file could not be found.</exception>
		public static void LoadFromAppDef(string appDefPath)
		{
			// Let check the file right away.
			if (false == File.Exists(appDefPath))
			{
				// Since the file doesn't exist, we can't proceed with this operation.
				throw new FileNotFoundException($"File not found, \"{appDefPath}\".");
			}

			// Since the file exists let's create a new instance of the application definition class.
			ApplicationDefinition.instance = new ApplicationDefinition(appDefPath);
		}
		#region "static accessors"

		// Made constructor private since only one instance shoud exists.

		/// <summary>
		/// Holds the instance for static usage.
		/// </summary>
		private static ApplicationDefinition instance = TryLoadDefault();

		/// <summary>
		/// Loads the default application definition, or returns NULL when the default file is absent.
		/// </summary>
		private static ApplicationDefinition TryLoadDefault()
		{
			try
			{
				return new ApplicationDefinition();
			}
			catch (FileNotFoundException)
			{
				return null;
			}
		}

		/// <summary>
		/// GUID of the application.
		/// </summary>
		public static Guid Guid
		{
			get
			{
				return instance.data.Guid;
			}
		}

		/// <summary>
		/// GUID of the master application-mode application
		/// </summary>
		public static Guid MasterApplicationGuid
		{
			get
			{
				return instance.data.MasterApplicationGuid;
			}
		}

		/// <summary>
		/// MultiServer mode - PREVIEW
		/// </summary>
		public static bool MultiServerCompatible
		{
			get
			{
				return instance.data.MultiServerCompatible;
			}
		}

		/// <summary>
		/// Name of the application.
		/// </summary>
		public static string Name
		{
			get
			{
				return instance.data.Name;
			}
		}

		/// <summary>
		/// Description of the application.
		/// </summary>
		public static string Description
		{
			get
			{
				return instance.data.Description;
			}
		}

		/// <summary>
		/// Application's publisher.
		/// </summary>
		public static string Publisher
		{
			get
			{
				return instance.data.Publisher;
			}
		}

		/// <summary>
		/// Copyright details.
		/// </summary>
		public static string Copyright
		{
			get
			{
				return instance.data.Copyright;
			}
		}

		/// <summary>
		/// Version of the application.
		/// </summary>
		public static Version Version
		{
			get
			{
				return instance.data.Version;
			}
		}

		/// <summary>
		/// Required M-Files version.
		/// </summary>
		public static Version RequiredMFilesVersion
		{
			get
			{
				return instance.data.RequiredMFilesVersion;
			}
		}

		/// <summary>
		/// Event handler's extension object name, matching "logical name" given it M-Files Admin.
		/// </summary>
		public static string EventHandlerExtensionObjectName
		{
			get
			{
				return instance.data.EventHandlerExtensionObjectName;
			}
		}
		#endregion "static accessors"

		#region "application definition structure"
		/// <summary>
		/// This class contains properties for the current application.
		/// </summary>
		public class ApplicationDefinitionData : System.Xml.Serialization.IXmlSerializable
		{
			/// <summary>
			/// Internal enumerator to help find correct XML elements.
			/// </summary>
			protected internal static class ElementNames
			{
				/// <summary>
				/// Root element
				/// </summary>
				public const string Root = "application";

				/// <summary>
				/// Name of the application.
				/// </summary>
				public const string Name = "name";

				/// <summary>
				/// Version of the application.
				/// </summary>
				public const string Version = "version";

				/// <summary>
				/// GUID of the application.
				/// </summary>
				public const string Guid = "guid";

				/// <summary>
				/// GUID of the master application.
				/// </summary>
				public const string MasterApplicationGuid = "master-application-guid";

				/// <summary>
				/// Description of the application.
				/// </summary>
				public const string Description = "description";

				/// <summary>
				/// Application's publisher.
				/// </summary>
				public const string Publisher = "publisher";

				/// <summary>
				/// Application's copyright.
				/// </summary>
				public const string Copyright = "copyright";

				/// <summary>
				/// Required M-Files version.
				/// </summary>
				public const string RequiredMFilesVersion = "required-mfiles-version";

				/// <summary>
				/// Root element for extension objects
				/// </summary>
				public const string ExtensionObjects = "extension-objects";

				/// <summary>
				/// Each extension object
				/// </summary>
				public const string ExtensionObject = "extension-object";

				/// <summary>
				/// Extension object's name
				/// </summary>
				public const string ExtensionObjectName = "name";

				/// <summary>
				/// Enable MultiServer Mode
				/// </summary>
				public const string MultiServerCompatible = "multi-server-compatible";
			}

			/// <summary>
			/// Constructs a new instance & sets he default values.
			/// </summary>
			public ApplicationDefinitionData()
			{
				// Default values.
				this.Guid = System.Guid.Empty;
				// These defaults stay in place for any element absent from the file; Version and
				// RequiredMFilesVersion stay null.
				this.MasterApplicationGuid = System.Guid.Empty;
				this.Name = "";
				this.Description = "";
				this.Publisher = "";
				this.Copyright = "";
				this.Version = null;
				this.RequiredMFilesVersion = null;
				this.EventHandlerExtensionObjectName = "";
				this.MultiServerCompatible = false; // enable only when addon is known to work in multi-server env.
			}
			/// <summary>
			/// GUID of the application.
			/// </summary>
			public Guid Guid { get; private set; }
			/// <summary>
			/// GUID of the parent application.
			/// </summary>
			public Guid MasterApplicationGuid { get; private set; }
			/// <summary>
			/// MultiServer mode - PREVIEW
			/// </summary>
			public bool MultiServerCompatible { get; set; }
			/// <summary>
			/// Name of the application.
			/// </summary>
			public string Name { get; private set; }
			/// <summary>
			/// Description of the application.
			/// </summary>
			public string Description { get; private set; }
			/// <summary>
			/// Application's publisher.
			/// </summary>
			public string Publisher { get; private set; }
			/// <summary>
			/// Copyright details.
			/// </summary>
			public string Copyright { get; private set; }
			/// <summary>
			/// Version of the application.
			/// </summary>
			public Version Version { get; private set; }
			/// <summary>
			/// Required M-Files version.
			/// </summary>
			public Version RequiredMFilesVersion { get; private set; }
			/// <summary>
			/// Event handler's extension object name, matching "logical name" given it M-Files Admin.
			/// </summary>
			public string EventHandlerExtensionObjectName { get; set; }

			/// <summary>
			/// Reads any external files.
			/// </summary>
			/// <param name="reader">File reader to use.</param>
			public void ReadXml(System.Xml.XmlReader reader)
			{
				// First we move the cursor to the root and read the next element.
				reader.MoveToContent();

				// Only element nodes are examined, and attributes are ignored.
				while (reader.Read())
				{
					// All our interested elements are based on the xml structure
					// and shoud not contain any attributes.
					if (reader.NodeType == System.Xml.XmlNodeType.Element)
					{
						var elementName = reader.Name;

						// We're dealing with text only, let's move the cursor another time forward.
						if (elementName == ElementNames.ExtensionObjects)
						{
							// Since we have nodes underneath this, let's create a subtree.
							var extensionsReader = reader.ReadSubtree();

							// Let's move to the next element
							if (extensionsReader.ReadToFollowing(ElementNames.ExtensionObject) &&
								extensionsReader.ReadToFollowing(ElementNames.ExtensionObjectName) &&
								extensionsReader.Read())
							{
								// Current node contains the value that we need.
								this.EventHandlerExtensionObjectName = extensionsReader.Value;
							}

							// We do not need this anymore.
							extensionsReader.Close();
						}
						else
						{
							// Current node contains the value that we need.
							if (reader.Read() && reader.NodeType == System.Xml.XmlNodeType.Text && reader.Depth == 2)
							{
								switch (elementName)
								{
									case ElementNames.Guid:
										// Guid.Parse and System.Version throw on malformed text,
										// which aborts the whole deserialization.
										this.Guid = System.Guid.Parse(reader.Value);
										break;

									case ElementNames.Name:
										this.Name = reader.Value;
										break;

									case ElementNames.Version:
										this.Version = new System.Version(reader.Value);
										break;

									case ElementNames.Description:
										this.Description = reader.Value;
										break;

									case ElementNames.Publisher:
										this.Publisher = reader.Value;
										break;

									case ElementNames.Copyright:
										this.Copyright = reader.Value;
										break;

									case ElementNames.RequiredMFilesVersion:
										this.RequiredMFilesVersion = new System.Version(reader.Value);
										break;

									case ElementNames.MasterApplicationGuid:
										this.MasterApplicationGuid = System.Guid.Parse(reader.Value);
										break;

									// This case is never reached, because extension-objects
									// elements are handled in the branch above.
									case ElementNames.ExtensionObjects:
										// Since we have nodes underneath this, let's create a subtree.
										var extensionsReader = reader.ReadSubtree();

										// Let's move to the next element
										if (extensionsReader.ReadToFollowing(ElementNames.ExtensionObject) &&
											extensionsReader.ReadToFollowing(ElementNames.ExtensionObjectName))
										{
											// Current node contains the value that we need.
											this.EventHandlerExtensionObjectName = extensionsReader.Value;
										}

										// We do not need this anymore.
										extensionsReader.Close();
										break;

									case ElementNames.MultiServerCompatible:
										// bool.Parse accepts only "True" or "False", ignoring
										// case; any other value throws.
										this.MultiServerCompatible = bool.Parse(reader.Value);
										break;
								}
							}
						}
					}
				}
			}

			/// <summary>
			/// If we need to write changes, this will be the method to use.
			/// NOT IMPLEMENTED.
			/// This is a vault application-only file.
			/// </summary>
			/// <param name="writer"></param>
			public void WriteXml(System.Xml.XmlWriter writer)
			{
				// The definition is read-only, so serializing it always throws.
				throw new NotImplementedException();
			}

			/// <summary>
			/// Get's the schema for a document.
			/// </summary>
			/// <returns>NULL, since not implemented.</returns>
			public System.Xml.Schema.XmlSchema GetSchema()
			{
				return null; // If you happen to make some custom element, you can implement this.
			}
		}
		#endregion "application definition structure"
	}
}

using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.Serialization;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.DynamicList;
using SolviVio.Configuration.Resources;
using SolviVio.Configuration.Validation;
using Newtonsoft.Json;
using SolviVio.Configuration.JsonEditor.ResourceHandling;

namespace SolviVio.Configuration.JsonEditor
{
	public class SchemaGenerator
	{
		/// <summary>
		/// Generates the JSON Editor schema.
		/// </summary>
		/// <param name="fromType"></param>
		/// <returns></returns>
		public static Schema Generate(Type fromType)
		{
			var generator = new SchemaGenerator();
			return generator.GenerateSchema(fromType);
		}

		// Queue of types to analyze.
		Queue<Type> types;

		// Already handled types.
		HashSet<Type> handledTypes;

		// Schema being generated.
		readonly object schemaLock = new object();
		Schema schema;

		/// <summary>
		/// Maps type names to editor names.
		/// </summary>
		public Dictionary<Type, string> EditorsByType;
		static readonly Dictionary<Type, string> defaultTypeEditors = new Dictionary<Type, string>
		{
			{ typeof(bool), "bool" },
			{ typeof(string), "string" },
			{ typeof(double), "float" },
			{ typeof(float), "float" },
			{ typeof(decimal), "float" },
			{ typeof(short), "number" },
			{ typeof(int), "number" },
			{ typeof(long), "number" },
			{ typeof(ushort), "number" },
			{ typeof(uint), "number" },
			{ typeof(ulong), "number" },
			{ typeof(object), "object" },
			{ typeof(char), "string" },
		};

		public static EnumOptionGenerator DefaultEnumOptionGenerator { get; set; }
			= new EnumOptionGenerator();
		public SchemaGenerator()
		{
			// Each instance copies the defaults, so changes to EditorsByType stay local to that
			// generator.
			EditorsByType = new Dictionary<Type, string>(defaultTypeEditors);
		}

		/// <summary>
		/// Generates schema for the specific type.
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public Schema GenerateSchema(Type type)
		{
			// The queue, handled set, schema and resource manager are instance fields reused by
			// every call, so one instance must not build two schemas at once.
			lock (schemaLock)
			{
				// Setup state.
				this.schema = new Schema();
				this.types = new Queue<Type>();
				this.handledTypes = new HashSet<Type>();
				// The combined manager starts with only the configured manager (possibly null) and
				// grows as types with ResourceManagerProviderAttribute are met, so texts resolved
				// early cannot see managers added later.
				this.masterResourceManager = new CombinedResourceManager(new ResourceManager[] { this.ResourceManager });

				// Resolving the root type queues it and its nested types in handledTypes, and the
				// while loop below then drains that queue, adding further types as their members
				// are resolved.
				schema.Type = this.ResolveEditorTypeName(type, type.GetCustomAttributes(), out var childType, out var extType);
				// The root has no member to carry an extType fallback, so an extended attribute
				// there is rejected.
				if (!string.IsNullOrWhiteSpace(extType))
					throw new InvalidOperationException("The root schema type cannot be an extension editor.");
				// Iterate all types.
				while (this.types.Any())
				{
					Type currentType = types.Dequeue();
					var editor = GenerateTypeEditor(currentType);
					if (editor != null)
						this.schema.Editors.Add(currentType.FullName, editor);
				}

				// Return the generated schema.
				return this.schema;
			}
		}

		/// <summary>
		/// Gets the label to use for an enum value.
		/// </summary>
		/// <param name="type">The enum being generated.</param>
		/// <param name="name">The name of the value.</param>
		/// <param name="attr">The editor for the value.</param>
		/// <returns></returns>
		[Obsolete]
		public string GetEnumLabel(Type type, string name, JsonConfEditorAttribute attr)
		{
			// The attribute label is used only when both a name and a non-blank label exist;
			// otherwise the name, possibly null, is returned.
			return name != null && attr != null && !string.IsNullOrWhiteSpace(attr.Label) ? attr.Label : name;
		}

		/// <summary>
		/// Merges the options of an attribute into a dynamic object.
		/// </summary>
		/// <param name="targetDynamic">The dynamic object to merge the options into.</param>
		/// <param name="newValueSource">The attribute providing the options.</param>
		/// <param name="overwriteExisting">True to replace options that already exist.</param>
		public void MergeDynamics(IDictionary<string, object> targetDynamic, IJsonConfEditorAttr newValueSource, bool overwriteExisting = false)
		{
			foreach (var option in (IDictionary<string, object>)newValueSource.GetOptions())
			{
				// Without overwrite, options already on the target win, so an earlier attribute's
				// value is kept.
				if (overwriteExisting)
					targetDynamic[option.Key] = option.Value;
				else if (!targetDynamic.ContainsKey(option.Key))
					targetDynamic.Add(option);
			}
		}

		/// <summary>
		/// The resource manager to use when generating resource markers. May be null.
		/// </summary>
		public ResourceManager ResourceManager { get; set; }

		/// <summary>
		/// <see cref="IConfigurationRequestContext"/>.
		/// </summary>
		public IConfigurationRequestContext ConfigurationRequestContext { get; set; }

		/// <summary>
		/// Callback to call when a schema element is generated from an <see cref="IObjectEditorMembersProvider"/> and 
		/// needs to be registered in some way.
		/// </summary>
		/// <param name="parentType">The type whose dictionary this editor member belongs to. This is the V in IDictionary&lt;string, V&gt;</param>
		/// <param name="name">The dictionary key name of member that this callback is registering.</param>
		/// <param name="member">The schema definition of the member that is being registered.</param>
		public delegate void SchemaMemberAddedCallback(string parentType, string name, object member);
		/// <summary>
		/// Optional callback to call when a schema element is generated from an <see cref="IObjectEditorMembersProvider"/> and 
		/// needs to be registered in some way.
		/// </summary>
		/// <param name="memberType">The type whose <see cref="IObjectEditorMembersProvider"/> genreated this schema element through GetMembers.</param>
		/// <param name="name">The dictionary key name of member that this callback is registering.</param>
		/// <param name="member">The schema definition of the member that is being registered.</param>
		public SchemaMemberAddedCallback MemberAddedCallback { get; set; }

		/// <summary>
		/// A generator of <see cref="EnumOption"/>s to use when possible.
		/// </summary>
		/// <remarks>
		/// The primary use of this property is to serve as a caching mechanism for generated <see cref="EnumOption"/>s.
		/// </remarks>
		public EnumOptionGenerator EnumOptionGenerator { get; set; }

		#region --- Flags support classes.

		private class Flags<TFlagsEnum>
		{
		}

		private class BitFlag<TFlagsEnum>
		{
		}

		private class MemberProvider<TProvider, TMembers>
		{
		}

		#endregion

		#region Internal

		/// <summary>
		/// Generates the editor configuration for a specific type.
		/// </summary>
		/// <param name="type"></param>
		object GenerateTypeEditor(Type type)
		{
			dynamic editor = new ExpandoObject();
			editor.type = type.FullName;
			this.LoadResourceManagersForType(type);

			// Check the attribute for overrides.
			var jsonEditorAttr = type.GetCustomAttribute(typeof(JsonConfEditorAttribute)) as JsonConfEditorAttribute;

			// Flags, BitFlag and MemberProvider are private marker generics created only by
			// ResolveEditorTypeName; their type arguments carry the enum or provider and value
			// types.
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Flags<>))
			{
				// This is a basic flag enum -- let Newtonsoft handle it as an object and create checkboxes for the values.
				editor.extend = "object";
				editor.members = this.GetFlagsTypeMembers(type);
			}
			else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(BitFlag<>))
			{
				// This is a bitwise enum, just do boolean values but offfer replacement text.
				editor.extend = "options";
				var selectOptions = GetBitFlagOptions(type);
				editor.selectOptions = selectOptions;
			}
			else if (type.IsEnum)
			{
				// This is an enum -- use the options editor.
				editor.extend = jsonEditorAttr != null && !string.IsNullOrWhiteSpace(jsonEditorAttr.ExtendsEditor) ? jsonEditorAttr.ExtendsEditor : "enumOptions";

				// A generator set on this instance is preferred over the shared static one;
				// options marked hidden are removed before they reach the editor.
				var selectOptions = 
					( this.EnumOptionGenerator
					  ?? SchemaGenerator.DefaultEnumOptionGenerator )
					.GetEnumOptions(type, this.masterResourceManager, this.ConfigurationRequestContext)
						.Where(o => !o.Hidden)
						.ToList();
				editor.selectOptions = selectOptions;
			}
			else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(MemberProvider<,>))
			{
				// This is a member provider -- let Newtonsoft handle it as an object and create form elements for the values.
				editor.extend = "object";
				editor.members = this.GetObjectEditorMembers(type);
			}
			else
			{
				// Assume its an object.
				editor.extend = "object";

				// Register the members of the type.
				var members = new Dictionary<string, dynamic>();
				editor.members = members;

				// Register custom Vault element reference.
				var vaultAttr = type.GetCustomAttribute(typeof(VaultElementReferenceAttribute)) as VaultElementReferenceAttribute;
				if (vaultAttr != null && !string.IsNullOrWhiteSpace(vaultAttr.RefMember))
					editor.refMember = vaultAttr.RefMember;

				// Register more meta-data if specified.
				if (jsonEditorAttr != null)
				{
					if (!string.IsNullOrWhiteSpace(jsonEditorAttr.ExtendsEditor))
						editor.extend = jsonEditorAttr.ExtendsEditor;
					var header = GetLocalizedString( jsonEditorAttr.Label, jsonEditorAttr.ResourceIdPrefix);
					if (!string.IsNullOrWhiteSpace(header))
						editor.label = header;
					if (jsonEditorAttr.DefaultValue != null)
						editor.defaultValue = jsonEditorAttr.DefaultValue;
					if (!string.IsNullOrWhiteSpace(jsonEditorAttr.ValueMember))
						editor.valueMember = jsonEditorAttr.ValueMember;
					if (!string.IsNullOrWhiteSpace(jsonEditorAttr.NameMember))
						editor.nameMember = jsonEditorAttr.NameMember;
					else if (vaultAttr != null && !string.IsNullOrWhiteSpace(vaultAttr.RefMember))
						editor.nameMember = vaultAttr.RefMember;
					// Commentable is written only when false, so the absence of the key means
					// commentable.
					if (!jsonEditorAttr.Commentable)
						editor.commentable = jsonEditorAttr.Commentable;
					if (jsonEditorAttr.ForceLeafBehavior)
						editor.forceLeafBehavior = true;
					var helpText = GetLocalizedString(jsonEditorAttr.HelpText, jsonEditorAttr.ResourceIdPrefix);
					if (!string.IsNullOrWhiteSpace(jsonEditorAttr.HelpTextResourceId))
					{
						// A help text resource id, when it resolves to non-blank text, overrides
						// the help text given on the attribute.
						var resourceHelpText = masterResourceManager.GetString(jsonEditorAttr.HelpTextResourceId);
						if (!string.IsNullOrWhiteSpace(resourceHelpText))
							helpText = resourceHelpText;
					}

					if (jsonEditorAttr is ExtendedJsonConfEditorAttribute extendedAttr)
					{
						// Extended editors get a fixed upgrade message as help text and keep the
						// real help text in extHelpText for clients that support the editor.
						editor.helpText = "Please upgrade M-Files Admin to edit this value.";
						if (!string.IsNullOrWhiteSpace(helpText))
							editor.extHelpText = helpText;
					}
					else
					{
						if (!string.IsNullOrWhiteSpace(helpText))
							editor.helpText = helpText;
					}
				}

				var previewAttr = type.GetCustomAttribute(typeof(PreviewableTextEditorAttribute)) as PreviewableTextEditorAttribute;
				if (previewAttr != null &&
					!string.IsNullOrWhiteSpace(previewAttr.PreviewTemplate) &&
					previewAttr.PreviewSources != null &&
					previewAttr.PreviewSources.Length > 0)
				{
					editor.previewTemplate = previewAttr.PreviewTemplate;
					editor.previewSources = previewAttr.PreviewSources;
					editor.previewUnsetTexts = previewAttr.PreviewUnsetTexts;
					editor.previewValueFormats = previewAttr.PreviewValueFormats;
				}

				// Iterate all members to generate accessors for.
	            var memberBindingFlags = 
					BindingFlags.Instance |
		            BindingFlags.Static |
					BindingFlags.Public;
	            // Non-public members are reflected only when the type's attribute asks for them.
	            if (jsonEditorAttr?.UseNonPublicMembers ?? false)
		            memberBindingFlags |= BindingFlags.NonPublic;

                foreach (var mi in type.GetMembers(memberBindingFlags)
					// Filter members.
					.Where(mi =>
							 (mi.MemberType == MemberTypes.Property || mi.MemberType == MemberTypes.Field)
						   // Take only those with JSON serialization options.
						   && mi.GetCustomAttribute(typeof(DataMemberAttribute)) != null)
						// Order by the serialization options.
						.OrderBy(mi => ((DataMemberAttribute)mi.GetCustomAttribute(typeof(DataMemberAttribute))).Order))
				{
					// Resolve the name and the type of the member.
					Type memberType = null;
					switch (mi.MemberType)
					{
						case MemberTypes.Field:
							memberType = ((FieldInfo)mi).FieldType;
							break;
						case MemberTypes.Property:
							memberType = ((PropertyInfo)mi).PropertyType;
							break;
						default:
							continue;
					}

					// Get member attributes.
					IEnumerable<Attribute> attrs = mi.GetCustomAttributes();
					// The member named by the type's RefMember, matched by CLR name or by data
					// member name, gets the type's vault attribute placed first, so GetAttr finds
					// it ahead of any the member declares itself.
					if (vaultAttr != null
						&& !string.IsNullOrWhiteSpace(vaultAttr.RefMember)
						&& ( vaultAttr.RefMember == mi.Name
						|| mi.GetCustomAttribute<DataMemberAttribute>()?.Name == vaultAttr.RefMember ))
						attrs = new Attribute[] { vaultAttr }.Concat(attrs);
					
					// Schema member control attributes may drop a member for the current request
					// context; one refusal is enough to skip it.
					if (!CanGenerateMember(mi, attrs))
						continue;

					// Generate definition for the member.
					object memberDefinition = GenerateMemberDefinition(mi.Name, memberType, attrs);
					if (memberDefinition != null)
					{
						// Found a type that needed an editor definition.
						if (!members.ContainsKey(mi.Name))
						{
							// The key is the serialized data member name, falling back to the CLR
							// name, so it matches the JSON the settings are saved as.
							string name = (mi.GetCustomAttribute(typeof(DataMemberAttribute)) as DataMemberAttribute).Name;
							if (string.IsNullOrEmpty(name))
								name = mi.Name;

							this.MemberAddedCallback?.Invoke(type.FullName, name, memberDefinition);
							members.Add(name, memberDefinition);
						}
					}
				}
			}

			// Check to see if the type implements IJsonConfEditor to possibly extend this type editor.
			if (typeof(IJsonConfEditor).IsAssignableFrom(type))
			{
				var configEditor = (IJsonConfEditor)Activator.CreateInstance(type);
				configEditor.OnTypeEditorGenerated(this, this.schema, type, editor);
			}

			// Return the editor.
			return editor;
		}

		private bool CanGenerateMember(MemberInfo memberInfo, IEnumerable<Attribute> attributes)
		{
			foreach (var attType in attributes.Where(a => a is ISchemaMemberControlAttribute))
			{
				if (attType is ISchemaMemberControlAttribute attr
					&& !attr.CanGenerateMember(memberInfo, this.ConfigurationRequestContext))
					return false;
			}

			return true;
		}

		/// <summary>
		/// Generates schema for one specific member.
		/// </summary>
		/// <param name="name">The name / key for the member.</param>
		/// <param name="type">The type for the member.</param>
		/// <param name="attributes">The attributes for the member.</param>
		/// <returns></returns>
		private object GenerateMemberDefinition(
			string name, Type type,
			IEnumerable<Attribute> attributes)
		{
			dynamic member = new ExpandoObject();

			// Resolve member type.
			Type childType = null;
			string extType;
			var memberType = this.ResolveEditorTypeName(type, attributes, out childType, out extType);
			member.type = memberType;

			if (!string.IsNullOrWhiteSpace(extType))
			{
				member.extType = extType;
			}

			// If available, encode the child type.
			if (childType != null)
				member.childTemplate = this.GetChildTemplate(childType, attributes);

			// Get deprecation attribute.
			var deprecatedAttr = this.GetAttr<MFDeprecatedAttribute>(attributes);
			if (deprecatedAttr != null)
				member.deprecated = deprecatedAttr;

			// Get base JSON attribute.
			var attr = this.GetAttr<JsonConfEditorAttribute>(attributes);
			if (attr != null)
			{
				if (attr.DefaultValue != null)
					member.defaultValue = attr.DefaultValue;
				if (!string.IsNullOrWhiteSpace(attr.ValueMember))
					member.valueMember = attr.ValueMember;
				var helpText = GetLocalizedString(attr.HelpText, attr.ResourceIdPrefix);
				if (!string.IsNullOrWhiteSpace(attr.HelpTextResourceId))
				{
					var resourceHelpText = masterResourceManager.GetString(attr.HelpTextResourceId);
					if (!string.IsNullOrWhiteSpace(resourceHelpText))
						helpText = resourceHelpText;
				}

				if (attr is ExtendedJsonConfEditorAttribute extendedAttr)
				{

					member.helpText = extendedAttr.FallbackHelptext;
					if (!string.IsNullOrWhiteSpace(helpText))
						member.extHelpText = helpText;
				}
				else
				{
					if (!string.IsNullOrWhiteSpace(helpText))
						member.helpText = helpText;
				}

				if (!string.IsNullOrWhiteSpace(attr.ExtendsEditor))
					member.extend = attr.ExtendsEditor;
				var label = GetLocalizedString(attr.Label, attr.ResourceIdPrefix);
				if (!string.IsNullOrWhiteSpace(label))
					member.label = label;
				if (attr.UsesAdapter)
					member.usesAdapter = true;
				if (attr.Hidden)
					member.hidden = true;
				if (attr.HasOptions())
					member.options = attr.GetOptions();
				if (!string.IsNullOrWhiteSpace(attr.ShowWhen))
					member.showWhen = attr.ShowWhen;
				if (!string.IsNullOrWhiteSpace(attr.HideWhen))
					member.hideWhen = attr.HideWhen;
				if (!string.IsNullOrWhiteSpace(attr.RegExMask))
					member.regExMask = attr.RegExMask;
				if (attr.ClearOnCopy)
					member.clearOnCopy = attr.ClearOnCopy;
				if (!attr.Commentable)
					member.commentable = attr.Commentable;
				if (attr.ForceLeafBehavior)
					member.forceLeafBehavior = true;
			}

			var previewAttr = this.GetAttr<PreviewableTextEditorAttribute>(attributes);
			if (previewAttr != null &&
				!string.IsNullOrWhiteSpace(previewAttr.PreviewTemplate) &&
				previewAttr.PreviewSources != null &&
				previewAttr.PreviewSources.Length > 0)
			{
				member.previewTemplate = previewAttr.PreviewTemplate;
				member.previewSources = previewAttr.PreviewSources;
			}

			// Get Vault element reference.
			var vaultRef = this.GetAttr<VaultElementReferenceAttribute>(attributes);
			if (vaultRef != null)
				member.refOptions = vaultRef;

			// Get resolution attribute.
			var resolutionAttr = this.GetAttr<DataMemberAttribute>(attributes);
			// The member is required when the data member or the editor attribute says so, or when
			// a vault reference disallows empty values.
			if ((resolutionAttr != null && resolutionAttr.IsRequired) || (attr != null && attr.IsRequired) || (vaultRef != null && !vaultRef.AllowEmpty))
				member.allowEmpty = false;

			// Check for dynamic list root
			var listRoot = this.GetAttr<DynamicListRootAttribute>(attributes);
			if (listRoot != null && listRoot.HasOptions())
			{
				// Dynamic list root options go to the child options only for collection members
				// that ask for it; ordinary dynamic list options always go to the children of a
				// collection member.
				if (childType != null && listRoot.ApplyToChildren)
					this.MergeDynamics(GetChildOptions(member), listRoot);
				else
					this.MergeDynamics(GetOptions(member), listRoot);
			}

			// Check for dynamic list support
			var listDynamic = this.GetAttr<DynamicListBaseAttribute>(attributes);
			if (listDynamic != null && listDynamic.HasOptions())
			{
				if (childType != null)
					this.MergeDynamics(GetChildOptions(member), listDynamic);
				else
					this.MergeDynamics(GetOptions(member), listDynamic);
			}

			// Check for requirement-conditional visibility
			var requireWhen = this.GetAttr<RequireWhenAttribute>(attributes);
			if (requireWhen != null)
			{
				var conditions = new List<object>();
				foreach (var condition in requireWhen.GetConditions())
				{
					dynamic conditionObj = new ExpandoObject();
					conditionObj.query = condition.JsPath;
					conditionObj.description = condition.Description;
					conditions.Add(conditionObj);
				}
				dynamic requireWhenObj = new ExpandoObject();
				requireWhenObj.hideWhenNotRequired = requireWhen.HideWhenNotRequired;
				requireWhenObj.conditions = conditions;
				GetOptions(member).requireWhen = requireWhenObj;

				// With exactly one condition and hiding enabled, the condition's path also becomes
				// showWhen, so the member appears only while it is required; this overwrites a
				// showWhen from the editor attribute.
				if (requireWhen.GetConditions().Count() == 1 && requireWhen.HideWhenNotRequired)
				{
					member.showWhen = requireWhen.GetConditions().First().JsPath;
				}
			}

			// Check for stable values.
			var stableValues = this.GetAttr<IStableValueOptionsProvider>(attributes);
			if (stableValues != null)
			{
				// Extend the options.
				var options = childType != null ? GetChildOptions(member) : GetOptions(member);
				var selectOptions = stableValues.GetOptions(this.ConfigurationRequestContext).ToArray();
				var localizationManagerType = (stableValues as ValueOptionsAttribute)?.Type
					?? stableValues.GetType();
				// Labels are resolved and sorted only when the options type provides resource
				// managers; otherwise options keep the provider's labels and order.
				if (this.LoadResourceManagersForType(localizationManagerType))
				{
					foreach (var selectOption in selectOptions)
					{
						if (ResourceMarker.IsResourceId(selectOption.Label))
						{
							selectOption.Label = ResourceMarker.ResolveText(selectOption.Label, "", this.masterResourceManager);
							// A resource marker that resolves to nothing falls back to the
							// option's value, so no option is shown without a label.
							if (string.IsNullOrEmpty(selectOption.Label))
								selectOption.Label = selectOption.Value.ToString();
						}
						if (ResourceMarker.IsResourceId(selectOption.HelpText))
							selectOption.HelpText = ResourceMarker.ResolveText(selectOption.HelpText, "", this.masterResourceManager);
					}
					// Sorting uses culture-sensitive ordinal-free comparison of the resolved
					// labels, e.g. labels "b", "A" end up as "A", "b".
					Array.Sort(selectOptions, (a, b) => string.Compare(a.Label, b.Label));
				}
				options.selectOptions = selectOptions;
			}

			return member;
		}

		/// <summary>
		/// Gets the JSON options for a member.
		/// </summary>
		/// <param name="member"></param>
		ExpandoObject GetOptions(dynamic member)
		{
			// Options are created on first use so that several attributes can merge into the same
			// options object.
			if (!((IDictionary<string, object>)member).ContainsKey("options"))
				member.options = new ExpandoObject();
			return member.options;
		}

		/// <summary>
		/// Gets the JSON options for a child member.
		/// </summary>
		/// <param name="member"></param>
		ExpandoObject GetChildOptions(dynamic member)
		{
			dynamic options = this.GetOptions(member);
			if (!((IDictionary<string, object>)options).ContainsKey("childOptions"))
				options.childOptions = new ExpandoObject();
			return options.childOptions;
		}

		private T GetAttr<T>(IEnumerable<Attribute> attrs)
			where T: class
		{
			// Returns the first attribute of the type, so an attribute placed first in the
			// sequence wins over later ones of the same kind.
			return attrs?.FirstOrDefault(a => a is T) as T;
		}

		/// <summary>
		/// Gets the child template for a member.
		/// </summary>
		/// <param name="type">The child type.</param>
		/// <param name="attributes"></param>
		/// <returns></returns>
		private object GetChildTemplate(Type type, IEnumerable<Attribute> attributes)
		{
			// Create default template.
			dynamic template = new ExpandoObject();
			Type childType = null;

			// Set type.
			var jsonEditorAttr = attributes.FirstOrDefault(a => a is JsonConfEditorAttribute) as JsonConfEditorAttribute;
			if (jsonEditorAttr != null && !string.IsNullOrWhiteSpace(jsonEditorAttr.ChildTypeEditor))
			{
				// An explicit child editor name is used as is and does not queue the child type.
				template.type = jsonEditorAttr.ChildTypeEditor;
			}
			else
			{
				template.type = this.ResolveEditorTypeName(type, attributes, out childType, out var extType);
				if (!string.IsNullOrWhiteSpace(extType))
				{
					template.extType = template.type;
				}
			}

			// Set name.
			var name = "";
			if (jsonEditorAttr != null)
				name = GetLocalizedString(jsonEditorAttr.ChildName, jsonEditorAttr.ResourceIdPrefix);
			template.name = name;

			// Set name from child class name
			if (string.IsNullOrWhiteSpace(template.name) && template.type == type.FullName)
			{
				template.name = type.Name;
			}

			// Set child forced leaf behavior.
			if (jsonEditorAttr != null && jsonEditorAttr.ForceChildLeafBehavior)
				template.forceLeafBehavior = true;

			// Nested collections get nested templates; the member's attributes are passed down to
			// every level.
			if (childType != null)
				template.childTemplate = GetChildTemplate(childType, attributes);

			// Return.
			return template;
		}

		/// <summary>
		/// Resolves the editor name for a type. If the type is "non-basic", also adds it to the queue of types to generate an editor for.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="attributes"></param>
		/// <returns></returns>
		private string ResolveEditorTypeName(Type type, IEnumerable<Attribute> attributes, out Type childType, out string extType)
		{
			childType = null;
			extType = null;

			// Check base attribute first.
			var attrb = attributes.FirstOrDefault(a => a is JsonConfEditorAttribute) as JsonConfEditorAttribute;
			if (attrb != null)
			{
				// Any ChildTypeEditor marks the member as having children even when the CLR type
				// is not a collection; GetChildTemplate then uses that editor name directly.
				if (!string.IsNullOrWhiteSpace(attrb.ChildTypeEditor))
					childType = typeof(object);

				// An extended attribute returns its fallback editor as the type and hands the real
				// editor back through extType, so a client that does not know the newer editor
				// still has one to use.
				if (attrb is ExtendedJsonConfEditorAttribute extendedAttr)
				{
					extType = attrb.TypeEditor;
					return extendedAttr.FallbackTypeEditor;
				}
				else
				{
					if (!string.IsNullOrWhiteSpace(attrb.TypeEditor))
						return attrb.TypeEditor;
				}
			}

			// VaultElementReferenceAttribute has custom rules.
			if(type == typeof(MFIdentifier))
			{
				var vaultRef = attributes.FirstOrDefault(a => a is VaultElementReferenceAttribute) as VaultElementReferenceAttribute;
				if (vaultRef == null)
					return "string"; // Fallback: A generic ID
				if (!(vaultRef is MFSkipAttribute))
				{
					if (vaultRef is MFValueListAttribute)
						return "MFValueListReference"; // This is a special one
					else
						return "MF" + vaultRef.AttributeType.Name + "Reference"; // The normal way: MF(property type)Reference
				}
			}

			// Unwrap nullable types
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
				type = Nullable.GetUnderlyingType(type);

			// First a special case: do we have overrides for this type.
			if (this.EditorsByType != null && this.EditorsByType.TryGetValue(type, out string editor))
				return editor;

			// Check metadata for type specific customizations.
			var attr = type.GetCustomAttributes<JsonConfEditorAttribute>()
				.FirstOrDefault();
			if (attr != null)
			{
				// Check for type editor type definition.
				if (!string.IsNullOrWhiteSpace(attr.TypeEditor))
					return attr.TypeEditor;
			}

			// A string-keyed dictionary with ObjectMembersAttribute becomes a MemberProvider type
			// instead of an array, even though dictionaries are also IEnumerable.
			if (TryGetObjectMemberProvider(type, attributes, out var newType))
			{
				type = newType;
			}
			else
			{
				// Check if it is a "list" of items -- IEnumerable<T>.
				if (this.TryGetGenericListType(type, out childType))
				{
					// This is an array.
					return "array";
				}
			}

			// A JsonConfFlagConverter on the member or on the type turns the type into Flags<T>,
			// whose editor shows one entry per non-zero enum value.
			if (TryGetFlagsType(type, attributes, out var flagType))
			{
				type = flagType;
			}

			// Resolved.
			editor = type.FullName;
			// Each non-basic type is queued only once, so a type reached from several members, or
			// one that refers back to itself, gets a single editor and the queue loop in
			// GenerateSchema ends.
			if (!this.handledTypes.Contains(type))
			{
				this.types.Enqueue(type);
				this.handledTypes.Add(type);
			}
			return editor;
		}

		/// <summary>
		/// Checks if a type is a generic list (i.e. IEnumerable&lt;T&gt;).
		/// </summary>
		/// <param name="type">The source type.</param>
		/// <param name="childType">The T of IEnumerable&lt;T&gt;.</param>
		/// <returns></returns>
		private bool TryGetGenericListType(Type type, out Type childType)
		{
			// Check for Array or IEnumerable<>
			if (typeof(System.Array).IsAssignableFrom(type))
			{
				childType = type.GetElementType();
				return true;
			}
			else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
			{
				childType = type.GetGenericArguments()[0];
				return true;
			}
			else
			{
				// Check for interface resolution.
				var elementType = type
					.GetInterfaces()
					.Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))
					.Select(t => t.GenericTypeArguments[0])
					.FirstOrDefault();
				if (elementType != null)
				{
					childType = elementType;
					return true;
				}
			}

			// Not a generic.
			childType = null;
			return false;
		}

		/// <summary>
		/// Checks if a type is marked with the JsonConfBitFlags attribute and must therefore be
		/// serialized as a combination of several Nullable&lt;bool&gt;s using a specific semantic. 
		/// </summary>
		/// <param name="type">The source type.</param>
		/// <param name="attributes">The attributes on the member.</param>
		/// <param name="flagType">The Flags&lt;T&gt;.</param>
		/// <returns></returns>
		private bool TryGetFlagsType(Type type, IEnumerable<Attribute> attributes, out Type flagType)
		{
			// Check for properties attribute.
			var converterAttr = this.GetAttr<JsonConverterAttribute>(attributes);
			if (converterAttr == null)
				converterAttr = type.GetCustomAttribute<JsonConverterAttribute>();
			
			if (converterAttr != null && converterAttr.ConverterType == typeof(JsonConfFlagConverter))
			{
				flagType = typeof(Flags<>).MakeGenericType(type);
				return true;
			}

			// Not a flag.
			flagType = null;
			return false;
		}

		/// <summary>
		/// Gets the members for a Flags&lt;TEnum&gt;.
		/// </summary>
		private Dictionary<string, dynamic> GetFlagsTypeMembers(Type type)
		{
			// Check the flags enum. 
			if (!type.IsGenericType && type.GetGenericTypeDefinition() != typeof(Flags<>))
				throw new ArgumentException("Type must be Flags<>.");
			var underlyingType = type.GetGenericArguments()[0];
			if (!underlyingType.IsEnum)
				throw new ArgumentException("Underlying type must be an enum.");
			if (!underlyingType.GetCustomAttributes<FlagsAttribute>().Any())
				throw new ArgumentException("Underlying enum type must have the flags attribute.");

			// Check for bit-wise semantic.
			var semanticAttr = underlyingType.GetCustomAttributes<JsonConfBitFlagLabelsAttribute>().FirstOrDefault();
			// Enums with bit flag labels use a BitFlag editor per value with on/off texts instead
			// of a plain checkbox.
			var memberType = typeof(bool);
			if (semanticAttr != null)
				memberType = typeof(BitFlag<>).MakeGenericType(underlyingType);

			// Generate the children.
			var members = new Dictionary<string, dynamic>();
			foreach (var name in Enum.GetNames(underlyingType))
			{
				// The zero value means no flags set and is never offered as a checkbox.
				if (Enum.Parse(underlyingType, name).Equals(Enum.ToObject(underlyingType, 0)))
					continue; // Never create a null-flag

				var member = underlyingType.GetMember(name)[0];
				var attributes = member.GetCustomAttributes();
				if (!CanGenerateMember(member, attributes))
					continue;

				// Generate member definition.
				var memberDefinition = GenerateMemberDefinition(name, memberType, attributes);
				var key = name;
				var dataMember = member.GetCustomAttribute<DataMemberAttribute>();
				if (dataMember != null
					&& !string.IsNullOrEmpty(dataMember.Name))
					key = dataMember.Name;
				members.Add(key, memberDefinition);
			}

			// Return the flags.
			return members;
		}

		/// <summary>
		/// Gets the allowable checkbox values for a bit flag.
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		private List<ValueOption> GetBitFlagOptions(Type type)
		{
			// Check the flags enum. 
			if (!type.IsGenericType && type.GetGenericTypeDefinition() != typeof(BitFlag<>))
				throw new ArgumentException("Type must be BitFlag<>.");
			var underlyingType = type.GetGenericArguments()[0];
			if (!underlyingType.IsEnum)
				throw new ArgumentException("Underlying type must be an enum.");
			if (!underlyingType.GetCustomAttributes<FlagsAttribute>().Any())
				throw new ArgumentException("Underlying enum type must have the flags attribute.");

			// Check for bit-wise semantic and validate.
			var semanticAttr = underlyingType.GetCustomAttributes<JsonConfBitFlagLabelsAttribute>().FirstOrDefault();
			if (semanticAttr == null)
				throw new ArgumentException("Underlying enum type must have the JsonConfBitLabelsAttribute attribute.");

			// The two options are always in off, on order, with labels resolved through the
			// resource prefix.
			return new List<ValueOption>
			{
				new ValueOption
				{
					Value = false,
					Label = GetLocalizedString(semanticAttr.OffLabel, semanticAttr.ResourceIdPrefix),
					HelpText = GetLocalizedString(semanticAttr.OffHelpText, semanticAttr.ResourceIdPrefix),
				},
				new ValueOption
				{
					Value = true,
					Label = GetLocalizedString(semanticAttr.OnLabel, semanticAttr.ResourceIdPrefix),
					HelpText = GetLocalizedString(semanticAttr.OnHelpText, semanticAttr.ResourceIdPrefix),
				}
			};
		}

		/// <summary>
		/// Handles localization of help texts and labels.
		/// </summary>
		CombinedResourceManager masterResourceManager;

		/// <summary>
		/// Extracts the proper text from the value which might be a resource marker.
		/// </summary>
		/// <param name="value">The value which can either be plain text or a resource marker.</param>
		/// <param name="resourceIdPrefix">The resource ID prefix to use. Provide empty string to disable this.</param>
		/// <returns>The localized text to pass to the Web UI.</returns>
		private string GetLocalizedString(string value, string resourceIdPrefix)
		{
			return ResourceMarker.ResolveText(value, resourceIdPrefix, this.masterResourceManager);
		}

		/// <summary>
		/// Loads resource managers for the specific type.
		/// </summary>
		/// <param name="type"></param>
		/// <returns>True if the type has a resource manager, false if not</returns>
		private bool LoadResourceManagersForType(Type type)
		{
			var resourceManagerProvider = type
				.GetCustomAttributes<ResourceManagerProviderAttribute>()
				.ToArray();
			// Only types with a provider attribute return true, even if all their managers were
			// already loaded.
			if (resourceManagerProvider == null || resourceManagerProvider.Length == 0)
				return false;

			foreach (var instance in resourceManagerProvider)
			{
				// Null managers and ones already in the combined manager are skipped, so each is
				// consulted once.
				if (instance.ResourceManager != null
					&& !this.masterResourceManager.ResourceManagers.Contains(instance.ResourceManager))
					this.masterResourceManager.ResourceManagers.Add(instance.ResourceManager);
			}
			return true;
		}

		/// <summary>
		/// Gets the type of the <see cref="IObjectEditorMembersProvider"/> to create a "big member" out of.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="attributes"></param>
		/// <param name="providerType"></param>
		/// <returns></returns>
		private bool TryGetObjectMemberProvider(Type type, IEnumerable<Attribute> attributes, out Type providerType)
		{
			providerType = null;
			var dictType = type.GetInterfaces()
				.FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IDictionary<,>));
			// Only dictionaries keyed by string qualify, since their keys become member names.
			if (dictType == null || dictType.GenericTypeArguments[0] != typeof(string))
				return false;

			var providerAttr = GetAttr<ObjectMembersAttribute>(attributes);
			if (providerAttr == null)
				providerAttr = type.GetCustomAttribute<ObjectMembersAttribute>();
			if (providerAttr == null)
				return false;

			providerType = typeof(MemberProvider<,>)
				.MakeGenericType(providerAttr.Type, dictType.GenericTypeArguments[1]);
			return true;
		}

		/// <summary>
		/// Gets the object editor members of any instance of the specific types.
		/// </summary>
		/// <param name="memberProviderType"></param>
		private Dictionary<string, dynamic> GetObjectEditorMembers(Type memberProviderType)
		{
			if (memberProviderType == null)
				throw new ArgumentNullException(nameof(memberProviderType));
			if (!memberProviderType.IsGenericType
				|| memberProviderType.GetGenericTypeDefinition() != typeof(MemberProvider<,>))
				throw new ArgumentException($"Must implement {typeof(MemberProvider<,>)}", nameof(memberProviderType));

			var retVal = new Dictionary<string, dynamic>();

			// Get the implementation of IPropertyValueEditorMemberProvider.
			var providerType = memberProviderType.GenericTypeArguments[0];
			var memberProvider = (IObjectEditorMembersProvider)Activator.CreateInstance(providerType);

			// Get the members for the type.
			var membersType = memberProviderType.GenericTypeArguments[1]; 
			foreach (var member in memberProvider.GetMembers(membersType, this.ConfigurationRequestContext, this.masterResourceManager))
			{
				// Empty or repeated keys from a provider stop generation, because each key becomes
				// one member name.
				if (string.IsNullOrEmpty(member.Key))
					throw new Exception($"A member from {memberProvider.GetType().Name} has an empty key.");
				if (retVal.ContainsKey(member.Key))
					throw new Exception($"Multiple members of {memberProvider.GetType().Name} have the key '{member.Key}'. They must be unique.");

				// Determine the editor.
				var memberDefinition =
					this.GenerateMemberDefinition(
						member.Key,
						membersType,
						member.Attributes ?? Enumerable.Empty<Attribute>()
						);
				if (memberDefinition != null)
				{
					this.MemberAddedCallback?.Invoke(providerType.FullName, member.Key, memberDefinition);
					retVal.Add(member.Key, memberDefinition);
				}
			}

			// Done.
			return retVal;
		}

		#endregion
	}
}

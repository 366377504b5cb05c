using SolviVio.Configuration.JsonAdaptor;
using SolviVio.Configuration.JsonEditor;
using SolviVio.Configuration.Placeholders;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration
{
#if OLD_TYPED_VALUE_SETTING_MODE // Older copy of TypedValueSettingMode; the build uses TypedValueSettingMode.cs (callers need SetToNULL).
	/// <summary>
	/// Possible value modes for the value setters.
	/// </summary>
	public enum TypedValueSettingMode
	{
		/// <summary>
		/// The value is a static value.
		/// </summary>
		[StringValue("Static")]
		Static,

		/// <summary>
		/// The value is dynamically determined using VBScript (value from script's ReturnValue variable).
		/// </summary>
		[StringValue("Dynamic")]
		Dynamic,

		/// <summary>
		/// The value is translatable content.
		/// </summary>
		[StringValue("TranslatableContent")]
		TranslatableContent
	}
#endif

	/// <summary>
	/// Configuration for a typed value setter value, which can set a property's value to a specific value
	/// (static value) or allow a dynamic property value (e.g. from VBScript).
	/// </summary>
	[Serializable]
	[DataContract]
	[JsonConfEditor(ExtendsEditor = "typedValueSetter", Label = "Value")]
	public class TypedValueSetter
	{
		/// <summary>
		/// The value mode. See <see cref="TypedValueSettingMode"/>.
		/// </summary>
		[DataMember(Order = 1)]
		[JsonConverter(typeof(StringEnumConverter))]
		[JsonConfEditor(ExtendsEditor = "ValueEditModeEditor")]
		public TypedValueSettingMode Mode { get; set; }

		/// <summary>
		/// The value of the value setter when the mode is <see cref="TypedValueSettingMode.Dynamic"/>.
		/// </summary>
		[DataMember(Order = 2, EmitDefaultValue = false)]
		[JsonConfEditor(TypeEditor = "placeholderText", UsesAdapter = true, Hidden = true, ShowWhen = ".parent._children{.key == 'Mode' && .value == 'Dynamic' }")]
		public string DynamicValue { get; set; }

		/// <summary>
		/// The value of the value setter when the mode is <see cref="TypedValueSettingMode.Static"/>.
		/// </summary>
		[DataMember(Order = 3, EmitDefaultValue = false)]
		[JsonConfEditor(TypeEditor = "typedValueAdapter", Hidden = true, ShowWhen = ".parent._children{.key == 'Mode' && .value == 'Static' }")]
		public TypedValueJA TypedValue { get; set; }
		
		/// <summary>
		/// The value of the value setter when the mode is <see cref="TypedValueSettingMode.TranslatableContent"/>.
		/// </summary>
		[DataMember(Order = 4, EmitDefaultValue = false)]
		[JsonConfEditor(TypeEditor = "translatableContent", Hidden = true, ShowWhen = ".parent._children{.key == 'Mode' && .value == 'TranslatableContent' }")]
		public TranslatableContent TranslatableValue { get; set; }

		/// <summary>
		/// Implicit conversion to <see cref="MFilesAPI.TypedValueClass"/>.
		/// </summary>
		/// <param name="valueSetter">The value setter to convert.</param>
		/// <returns>The static typed value as an API object.</returns>
		public static implicit operator MFilesAPI.TypedValueClass(TypedValueSetter valueSetter) => valueSetter.TypedValue.ToApiObject() as TypedValueClass;
	}
	
	/// <summary>
	/// Configuration for a typed value setter value, which can set a property's value to a specific value
	/// (static value) or allow a dynamic property value (e.g. from VBScript).
	/// </summary>
	[Serializable]
	[DataContract]
	public class TypedValueSetter<TPlaceholders> : TypedValueSetter
		where TPlaceholders : IClientPlaceholderCommandsProvider, new()
	{
		/// <inheritdoc cref="TypedValueSetter.DynamicValue"/>
		[DataMember(Order = 2, EmitDefaultValue = false)]
		[JsonConfEditor(UsesAdapter = true, Hidden = true, ShowWhen = ".parent._children{.key == 'Mode' && .value == 'Dynamic' }")]
		public new PlaceholderText<TPlaceholders> DynamicValue
		{
			// The placeholder text is stored in the base string property, so both views share one
			// serialized value.
			get => (PlaceholderText<TPlaceholders>)base.DynamicValue;
			set => base.DynamicValue = (string)value;
		}
	}
}

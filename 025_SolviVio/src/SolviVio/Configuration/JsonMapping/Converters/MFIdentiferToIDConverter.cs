using SolviVio.Configuration.Interfaces;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using System;

namespace SolviVio.Configuration.JsonMapping.Converters
{
	/// <summary>
	/// <see cref="IJsonValueConverter"/> for converting <see cref="MFIdentifier"/> values into IDs.
	/// </summary>
	public class MFIdentiferToIDConverter : IJsonValueConverter
	{
		/// <summary>
		/// The resolver for resolving <see cref="MFIdentifier"/> values into IDs.
		/// </summary>
		public IMFIdentiferResolver Resolver { get; private set; }

		/// <summary>
		/// The type of ID that we are resolving <see cref="MFIdentifier"/> values all into (e.g. <see cref="ObjType"/>, <see cref="PropertyDef"/>, etc...
		/// </summary>
		public Type Type { get; private set; }

		/// <summary>
		/// Whether or not to write the ID as a string.
		/// </summary>
		/// <remarks>This is important since, if writing to a DB as part of the MFiles transaction, the Event Handlers will fail due to a conversion bug. Using this may be more performant than restarting the Vault Application.</remarks>
		public bool WriteIdAsString { get; set; } = false;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="vault">The vault.</param>
		/// <param name="type">The ID type (e.g. <see cref="ObjType"/>, <see cref="PropertyDef"/>, etc...)</param>
		public MFIdentiferToIDConverter(Vault vault, Type type)
			: this(new MFIdentiferResolver(vault), type)
		{ }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="resolver">The identifier resolver.</param>
		/// <param name="type">The ID type (e.g. <see cref="ObjType"/>, <see cref="PropertyDef"/>, etc...)</param>
		public MFIdentiferToIDConverter(IMFIdentiferResolver resolver, Type type)
		{
			if (null == resolver)
				throw new ArgumentNullException(nameof(resolver));
			if (null == type)
				throw new ArgumentNullException(nameof(type));

			this.Resolver = resolver;
			this.Type = type;
		}

		/// <summary>
		/// Performs the conversion.
		/// </summary>
		/// <param name="sourceValue">The value as in the source.</param>
		/// <param name="targetValue">The value as in the target.</param>
		public void ConvertValue(JToken sourceValue, JToken targetValue)
		{
			// Do nothing if null.
			if (null == targetValue || targetValue.Type == JTokenType.Null)
				return;

			// Stays null when the target is neither an integer, a string nor an array, so such a
			// value is replaced with null.
			JToken convertedIdValue = null;

			bool writeOriginalValue = true;

			// This is a separate if, not part of the chain below, so an integer takes this branch
			// and the string/array checks simply fail.
			if (targetValue.Type == JTokenType.Integer)
			{
				var id = targetValue.Value<int>();
				convertedIdValue = GetIdValue(id);
				// Integers skip the -OriginalReferences record because the ID already is the
				// resolved form.
				writeOriginalValue = false; // If we are already an integer, then there is no value in keeping the original reference.
			}

			if (targetValue.Type == JTokenType.String)
			{
				var identifierValue = targetValue.Value<string>();
				if (string.IsNullOrWhiteSpace(identifierValue))
					return; // Do not convert empty values.

				// A result of -1 means the identifier could not be resolved; it becomes JSON null
				// rather than -1.
				var idValue = Resolver.Resolve(Type, identifierValue);
				convertedIdValue = (idValue == -1 ? JValue.CreateNull() : GetIdValue(idValue));
			}
			else if (targetValue.Type == JTokenType.Array)
			{
				var arr = new JArray();
				convertedIdValue = arr;
				foreach (var m in targetValue)
				{
					// Array items that are neither strings nor integers are dropped, so the result
					// can be shorter than the input.
					if(m.Type == JTokenType.String)
					{
						// Unlike the single-string case, empty or whitespace items are still
						// passed to the resolver here.
						var idValue = Resolver.Resolve(Type, m.Value<string>());
						var newVal = (idValue == -1 ? JValue.CreateNull() : GetIdValue(idValue));
						arr.Add(newVal);
					}
					else if(m.Type == JTokenType.Integer)
					{
						var id = m.Value<int>();
						arr.Add(GetIdValue(id));
					}
				}
			}

			// Write the original value into the extension data.
			var helper = new JObjectHelper();
			// The original is recorded before the replacement, while targetValue still holds the
			// identifier text.
			if (writeOriginalValue)
				helper.SetOriginalValue(targetValue, sourceValue, "-OriginalReferences");

			// Convert the old value.
			helper.ReplaceValue(targetValue, convertedIdValue);
		}

		/// <summary>
		/// Gets the <see cref="JValue"/> for the <paramref name="id"/>.
		/// </summary>
		/// <param name="id">The identifier.</param>
		/// <returns>The <see cref="JValue"/>.</returns>
		public JValue GetIdValue(int id)
		{
			// For example, ID 101 is written as "101" instead of 101 when this flag is set.
			if (this.WriteIdAsString)
				return new JValue(id.ToString());
			return new JValue(id);
		}

		/// <summary>
		/// Inverts the conversion.
		/// </summary>
		/// <returns>The inverted conversion (i.e. turn ids back into <see cref="MFIdentifier"/>s).</returns>
		public IJsonValueConverter Invert()
		{
			// The flag is carried over so the inverse reads IDs in the same form this converter
			// wrote them.
			return new IDToMFIdentiferConverter(Resolver, Type)
			{
				WriteIdAsString = this.WriteIdAsString
			};
		}
	}
}

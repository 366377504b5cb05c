using SolviVio.Configuration.JsonEditor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace SolviVio.Configuration
{
	/// <summary>
	/// Containter for content value.
	/// </summary>
	[Serializable]
	[DataContract]
	[JsonConfEditor(NameMember = "Language")]
	public class TranslatableValue
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public TranslatableValue() { }
		
		
		/// <summary>
		/// Default constructor.
		/// </summary>
		/// <param name="isDefault">Whether this is the default value.</param>
		/// <param name="cultureOrLanguage">Culture or language of the value.</param>
		/// <param name="translatedText">The translated text.</param>
		public TranslatableValue( bool isDefault, string cultureOrLanguage, string translatedText )
		{
			// Order of lookups elsewhere: exact culture or language match, then a two-letter
			// language match, then the entry marked Default.
			Default = isDefault;
			CultureOrLanguage = cultureOrLanguage;
			Text = translatedText;
		}
		

		/// <summary>
		/// Indicates that the content should be used if matching content can't be found.
		/// </summary>
		[DataMember( Order = 1, IsRequired = false, EmitDefaultValue = false )]
		public bool Default { get; set; } = false;

		/// <summary>
		/// Name of culture, for example en-US, de-DE, ja-JP
		/// </summary>
		[DataMember( Name="Language", Order = 2 )]
		public string CultureOrLanguage { get; set; }

		/// <summary>
		/// Content value.
		/// </summary>
		[DataMember( Order = 3 )]
		public string Text { get; set; }
	}


	/// <summary>
	/// Translatable content editor in client
	/// </summary>
	[Serializable]
	[DataContract]
	[JsonConverter( typeof( TranslatableContentJsonConverter ) )]
	[JsonConfEditor( TypeEditor = "translatableContent" )]
	public class TranslatableContent : List<TranslatableValue>
	{
		/// <inheritdoc />
		public TranslatableContent() : base()
		{
		}

		/// <inheritdoc />
		public TranslatableContent( IEnumerable<TranslatableValue> collection ) : base( collection )
		{
		}

		/// <summary>
		/// Gets the default value of translatable value. 
		/// This method can be used in cases where values are required during vault operation such as
		/// logging and outputting text to UI when client vault or MFWA language setting is unknown though client language is known.
		/// </summary>
		/// <returns>Default text.</returns>
		public string GetDefaultText()
		{
			// Returns the Text of the first entry marked Default, or empty if none is marked;
			// unlike GetTranslatedText, this never looks at culture.
			if ( this.Count == 0 )
				return "";

			foreach ( TranslatableValue t in this )
			{
				if ( t != null && t.Default )
				{
					return t.Text == null ? "" : t.Text;
				}
			}
			return "";
		}

		/// <summary>
		/// Gets the value of translatable content according to current ui culture.
		/// Returns empty string if got no values.
		/// </summary>
		public string GetTranslatedText()
		{
			if ( this.Count == 0 )
				return "";
			
			return GetTranslatedText( System.Threading.Thread.CurrentThread.CurrentUICulture );
		}

		/// <summary>
		/// Gets the value of translatable content according to vault language setting.
		/// Returns empty string if got no values.
		/// </summary>
		/// <param name="vault">The vault whose language setting is used.</param>
		public string GetTranslatedTextInVaultLanguage( MFilesAPI.Vault vault )
		{
			if ( this.Count == 0 )
				return "";

			CultureInfo culture = null;
			// The vault code is matched against the stored entries first, since they may use any
			// format. Only then is it mapped to a supported culture, and if none matches the
			// culture stays null and the default text is used.
			string vaultLanguageCode = vault.UserSettingOperations.GetVaultLanguageCode();
			if ( vaultLanguageCode != null )
			{
				vaultLanguageCode = vaultLanguageCode.ToLower().Trim();

				//if match was found from translatable values:
				foreach ( var tv in this )
				{
					if ( tv != null )
					{
						if ( tv.CultureOrLanguage != null && tv.CultureOrLanguage.ToLower().Trim() == vaultLanguageCode )
							return tv.Text == null ? "" : tv.Text;
					}
				}

				foreach ( CultureInfo c in supportedCultures )
				{
					if ( vaultLanguageCode == c.Name.ToLower() ||
						 vaultLanguageCode == c.ThreeLetterWindowsLanguageName.ToLower() ||
						 vaultLanguageCode == c.ThreeLetterISOLanguageName.ToLower() ||
						 vaultLanguageCode == c.TwoLetterISOLanguageName.ToLower() )
					{
						culture = c;
						break;
					}

				}
			}

			return GetTranslatedText( culture );
		}

		/// <summary>
		/// Gets the value of translatable content according to client language information.
		/// List of language culture name can be found [here](https://docs.microsoft.com/en-us/previous-versions/visualstudio/visual-studio-2008/ee825488(v=vs.90).aspx)
		/// Returns empty string if got no values.
		/// </summary>
		/// <param name="cultureName">Culture name. Please see the list of <see href="https://docs.microsoft.com/en-us/previous-versions/visualstudio/visual-studio-2008/ee825488(v=vs.90).aspx">culture name.</see></param>
		public string GetTranslatedText( string cultureName )
		{
			CultureInfo culture = null;
			if ( cultureName != null )
			{
				// GetCultureInfo throws for an unknown culture name; only null falls back to the
				// default text.
				culture = CultureInfo.GetCultureInfo( cultureName );

			}
			return GetTranslatedText( culture );
		}

		/// <summary>
		/// Gets the value of translatable content according to the culture.
		/// Returns empty string if got no values.
		/// </summary>
		/// <param name="culture">Culture information.</param>
		public string GetTranslatedText( CultureInfo culture )
		{
			if ( this.Count == 0 )
				return "";
						
			if ( culture == null )
				return GetDefaultText();


			string cultureName = culture.Name.ToLower();
			string threeLetterIS0 = culture.ThreeLetterISOLanguageName.ToLower();
			string twoLetterIS0 = culture.TwoLetterISOLanguageName.ToLower();
			string threeLetterName = culture.ThreeLetterWindowsLanguageName.ToLower();

			string defaultText = "";
			var twoLetterMatches = new List<TranslatableValue> { };

			//go through all translatable values:
			foreach ( TranslatableValue tv in this )
			{
				if ( tv != null )
				{
					//if the current value has a matching culture defined:
					if ( tv.CultureOrLanguage != null )
					{
						string cultureOrLanguage = tv.CultureOrLanguage.ToLower().Trim();
						// A full or three-letter match returns at once. Two-letter matches are
						// deferred so that, for example, "de-DE" is preferred over "de" when both
						// exist.
						if ( cultureOrLanguage == threeLetterName ||
							 cultureOrLanguage == cultureName ||
							 cultureOrLanguage == threeLetterIS0 )
						{
							return tv.Text == null ? "" : tv.Text;
						}

						if ( cultureOrLanguage == twoLetterIS0 )
						{
							twoLetterMatches.Add( tv );
						}
					}

					//save default value
					if ( tv.Default )
					{
						// The last Default entry in list order wins here, while GetDefaultText
						// takes the first.
						defaultText = tv.Text == null ? "" : tv.Text;
					}
				}
			}

			//checking matches that have two letters:
			if ( twoLetterMatches.Any() )
			{
				//if there's only one match, return it:
				if ( twoLetterMatches.Count == 1 )
				{
					if ( twoLetterMatches[0].Text == null )
						return "";
					return twoLetterMatches[0].Text;
				}

				//if there are multiple matches, choose the one that has the longest culture definition:
				foreach ( TranslatableValue tv in twoLetterMatches.OrderByDescending( tv => tv.CultureOrLanguage.Trim().Length ) )
				{
					if ( tv.CultureOrLanguage.ToLower().Trim() == twoLetterIS0 )
						return tv.Text == null ? "" : tv.Text;
				}
			}

			return defaultText;
		}




		/// <summary>
		/// Available supported cultures
		/// </summary>
		protected static CultureInfo[] supportedCultures = new CultureInfo[]
			{
				new CultureInfo( "ar-JO" ),
				new CultureInfo( "bg-BG" ),
				new CultureInfo( "cs-CZ" ),
				new CultureInfo( "da-DK" ),
				new CultureInfo( "de-DE" ),
				new CultureInfo( "el-GR" ),
				new CultureInfo( "en-US" ),
				new CultureInfo( "es-ES" ),
				new CultureInfo( "et-EE" ),
				new CultureInfo( "fi-FI" ),
				new CultureInfo( "fr-FR" ),
				new CultureInfo( "he-IL" ),
				new CultureInfo( "hr-HR" ),
				new CultureInfo( "hu-HU" ),
				new CultureInfo( "it-IT" ),
				new CultureInfo( "ja-JP" ),
				new CultureInfo( "ko-KR" ),
				new CultureInfo( "nb-NO" ),
				new CultureInfo( "nl-NL" ),
				new CultureInfo( "pl-PL" ),
				new CultureInfo( "pt-BR" ),
				new CultureInfo( "ro-RO" ),
				new CultureInfo( "ru-RU" ),
				new CultureInfo( "sk-SK" ),
				new CultureInfo( "sl-SI" ),
				new CultureInfo( "sq-AL" ),
				new CultureInfo( "sr-Latn-BA" ),
				new CultureInfo( "sv-SE" ),
				new CultureInfo( "tr-TR" ),
				new CultureInfo( "vi-VN" ),
				new CultureInfo( "zh-CN" ),
				new CultureInfo( "zh-TW" ),
			};
	}

	/// <summary>
	/// json converter for translatable value
	/// </summary>
	public class TranslatableContentJsonConverter : JsonConverter
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public TranslatableContentJsonConverter()
		{
		}

		/// <inheritdoc />
		public override bool CanConvert( Type objectType )
		{
			return ( objectType == typeof( TranslatableContent ) );
		}
		/// <inheritdoc />
		public override object ReadJson( JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer )
		{
			if ( reader.TokenType == JsonToken.Null )
			{
				return null;
			}
			else if ( reader.TokenType == JsonToken.Undefined )
			{
				return new TranslatableContent();
			}
			else if ( reader.TokenType == JsonToken.String )
			{
				//value is a string and assing it to be default text:
				return new TranslatableContent()
				{
					new TranslatableValue( true,"", reader.Value.ToString() )
				};
			}
			else if ( reader.TokenType == JsonToken.StartArray )
			{
				return new TranslatableContent( serializer.Deserialize<List<TranslatableValue>>( reader ) );
			}

			throw new Exception( string.Format( SolviVio.Configuration.Resources.TextResources.UnrecognizedTranslatableContentJsonType, reader.TokenType ) );
		}
		/// <inheritdoc />
		public override void WriteJson( JsonWriter writer, object value, JsonSerializer serializer )
		{
			List<TranslatableValue> values = new List<TranslatableValue>( value as TranslatableContent );

			if ( values.Count == 0 )
			{
				// An empty list is written as undefined rather than as [].
				writer.WriteUndefined();
				return;
			}
			else if ( values.Count == 1 && string.IsNullOrWhiteSpace( values[0].CultureOrLanguage ) )
			{
				writer.WriteValue( values[0].Text );
				return;
			}

			serializer.Serialize( writer, values, typeof( List<TranslatableValue> ) );
		}
	}
}

/*
 * Static helpers for the smart metadata feature that work against the vault API. They read a class
 * lookup out of a property value set and decide which property definitions are eligible for
 * learning, based on data type, semantic alias and the enabled feature flags. They also build the
 * command string that names a per-model operation, and turn a language code into an English
 * language name using a fixed table before falling back to .NET culture data. The helpers share no
 * mutable state; the only shared data are the alias prefixes and the read-only language table.
 */
using CyviRel.SmartMetadata;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyviRel.SmartMetadata
{
    public sealed class Utils
    {
        /// <summary>
        /// IsLearnable matches these as substrings of a property's semantic alias value, so any
        /// alias text that contains them qualifies.
        /// </summary>
        public static readonly string PersonAliasPrefix = "MF_AMP_PERSON";
        public static readonly string OrganizationAliasPrefix = "MF_AMP_ORGANIZATION";

        /// <summary>
        /// Takes the first property value whose definition equals classPropertyId. If that value is
        /// neither null nor uninitialized, its lookup ID is output; otherwise classId stays -2.
        /// </summary>
        public static bool TryGetClassId(PropertyValues propertyValues, int classPropertyId, out int classId)
        {
            classId = -2;

            var propertyValue = (PropertyValue)null;
            foreach (PropertyValue p in propertyValues)
                if (p.PropertyDef == classPropertyId)
                {
                    propertyValue = p;
                    break;
                }

            var exists = propertyValue != null && (!propertyValue.Value.IsNULL() && !propertyValue.Value.IsUninitialized());
            if (exists)
            {
                classId = propertyValue.Value.GetLookupID();
            }

            // For any property other than the built-in Class property, success only requires a set
            // value. For the built-in Class property, the lookup ID must also not be -2, -3, -107
            // or 0. For example, a Class value with lookup ID 0 returns false even though classId
            // is output as 0.
            return classPropertyId != (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass && exists
                || classPropertyId == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass
                    && classId != -2
                    && classId != -3
                    && classId != -107
                    && classId != 0;
        }

        /// <summary>
        /// Lazily filters the vault's property definitions through IsLearnable. Because this is an
        /// iterator, the vault is queried when enumeration starts and again on every new
        /// enumeration, and the flags are read at that time.
        /// </summary>
        public static IEnumerable<PropertyDef> DetermineLearnablePropertyDefs(Vault vault, SmartMetadataFlaggedFeatures flaggedFeatures)
        {
            PropertyDefsAdmin propDefs = vault.PropertyDefOperations.GetPropertyDefsAdmin();
            foreach (PropertyDefAdmin propDefAdmin in propDefs)
            {
                if (IsLearnable(propDefAdmin, flaggedFeatures))
                {
                    yield return propDefAdmin.PropertyDef;
                }
            }
        }

        public static bool IsLearnable(PropertyDefAdmin propertyDefAdmin, SmartMetadataFlaggedFeatures flaggedFeatures)
        {
            PropertyDef propertyDef = propertyDefAdmin.PropertyDef;
            var dataType = propertyDef.DataType;

            // Date properties return true before any flag is checked, except the one with ID 42.
            // That one falls through and, being neither textual nor numeric, ends up false.
            if (dataType == MFDataType.MFDatatypeDate && propertyDef.ID != 42)
            {
                return true;
            }

            bool isTextualOrLookupType = dataType == MFDataType.MFDatatypeText ||
                                              dataType == MFDataType.MFDatatypeLookup ||
                                              dataType == MFDataType.MFDatatypeMultiSelectLookup;

            string propertyDefAlias = propertyDefAdmin.SemanticAliases.Value;
            // Text, lookup and multi-select lookup properties qualify when their alias names a
            // person or organization prefix, or when pattern learning is enabled. Otherwise they
            // continue to the number check, which they cannot pass.
            if (isTextualOrLookupType)
            {
                // We don't need flagged features if we can predict with the content.
                if (propertyDefAlias.Contains(PersonAliasPrefix) || propertyDefAlias.Contains(OrganizationAliasPrefix) || flaggedFeatures.CanLearnPatterns)
                {
                    return true;
                }
            }

            // Integer and floating properties qualify only when number learning is enabled; every
            // other data type returns false.
            if(flaggedFeatures.CanLearnNumbers)
            {
                if(dataType == MFDataType.MFDatatypeInteger || dataType == MFDataType.MFDatatypeFloating)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Joins the model identifier into one underscore-separated name. For example, prefix
        /// "train", language "en", property 1002, class 5 and class property 7 give
        /// "train_en_p1002_c5_cp7".
        /// </summary>
        internal static string CreateModelSpecificCommand(string commandPrefix, CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelIdentifier modelId)
        {
            return string.Format("{0}_{1}_p{2}_c{3}", commandPrefix, modelId.LanguageId, modelId.PropertyId, modelId.ClassId) + string.Format("_cp{0}", modelId.ClassPropertyId);
        }

        /// <summary>
        /// Returns the language names by language code and converts known language codes from CLD2 languages library to US-English language names
        /// </summary>
        /// <param name="languageCode"></param>
        /// <returns></returns>
        public static string GetEnglishLanguageName(string languageCode)
        {
            // if not available, try to get the language name from CultureInfo
            if (!Cld2LanguagesByCode.TryGetValue(languageCode, out string languageName))
            {
                // Codes missing from the table are tried as .NET culture names, so "fr-CA" yields
                // the culture's English name. Table lookups are case-sensitive, so "EN" also takes
                // this path.
                try
                {
                    var languageInfo = new CultureInfo(languageCode);
                    languageName = languageInfo.EnglishName;
                }
                catch (Exception)
                {
                    // Any culture error falls back to the code itself, so a code that reaches this
                    // point never causes the method to throw.
                    languageName = languageCode;
                }
            }

            return languageName;
        }

        /// <summary>
        /// Returns a dictionary of CLD2 supported languages from https://github.com/CLD2Owners/cld2/blob/master/public/languages.h
        /// </summary>
        private static Dictionary<string, string> Cld2LanguagesByCode
        {
            // Built once for the type and only read afterwards. It uses the default case-sensitive
            // string comparer and maps codes, including script or region forms such as "zh-Hant",
            // directly to display names.
            get;
        } = new Dictionary<string, string> {
                {"en", "English"},{"da", "Danish"},{"nl", "Dutch"},{"fi", "Finnish"},{"fr", "French"},{"de", "German"},{"he", "Hebrew"}
                ,{"it", "Italian"},{"ja", "Japanese"},{"ko", "Korean"},{"no", "Norwegian"},{"pl", "Polish"},{"pt", "Portuguese"},{"ru", "Russian"}
                ,{"es", "Spanish"},{"sv", "Swedish"},{"zh", "Chinese"},{"cs", "Czech"},{"el", "Greek"},{"is", "Icelandic"},{"lv", "Latvian"}
                ,{"lt", "Lithuanian"},{"ro", "Romanian"},{"hu", "Hungarian"},{"et", "Estonian"},{"bg", "Bulgarian"},{"hr", "Croatian"}
                ,{"sr", "Serbian"},{"ga", "Irish"},{"gl", "Galician"},{"tl", "Tagalog"},{"tr", "Turkish"},{"uk", "Ukrainian"},{"hi", "Hindi"}
                ,{"mk", "Macedonian"},{"bn", "Bengali"},{"id", "Indonesian"},{"la", "Latin"},{"ms", "Malay"},{"ml", "Malayalam"},{"cy", "Welsh"}
                ,{"ne", "Nepali"},{"te", "Telugu"},{"sq", "Albanian"},{"ta", "Tamil"},{"be", "Belarusian"},{"jw", "Javanese"},{"oc", "Occitan"}
                ,{"ur", "Urdu"},{"bh", "Bihari"},{"gu", "Gujarati"},{"th", "Thai"},{"ar", "Arabic"},{"ca", "Catalan"},{"eo", "Esperanto"}
                ,{"eu", "Basque"},{"ia", "Interlingua"},{"kn", "Kannada"},{"pa", "Punjabi"},{"gd", "Scots Gaelic"},{"sw", "Swahili"}
                ,{"sl", "Slovenian"},{"mr", "Marathi"},{"mt", "Maltese"},{"vi", "Vietnamese"},{"fy", "Frisian"},{"sk", "Slovak"}
                ,{"zh-Hant", "Chinese (Traditional)"},{"fo", "Faroese"},{"su", "Sundanese"},{"uz", "Uzbek"},{"am", "Amharic"},{"az", "Azerbaijani"}
                ,{"ka", "Georgian"},{"ti", "Tigrinya"},{"fa", "Persian"},{"bs", "Bosnian"},{"si", "Sinhalese"},{"nn", "Norwegian Nynorsk"}
                ,{"xh", "Xhosa"},{"zu", "Zulu"},{"gn", "Guarani"},{"st", "Sesotho"},{"tk", "Turkmen"},{"ky", "Kyrgyz"},{"br", "Breton"}
                ,{"tw", "Twi"},{"yi", "Yiddish"},{"so", "Somali"},{"ug", "Uighur"},{"ku", "Kurdish"},{"mn", "Mongolian"},{"hy", "Armenian"}
                ,{"lo", "Laothian"},{"sd", "Sindhi"},{"rm", "Romansh"},{"af", "Afrikaans"},{"lb", "Luxembourgish"},{"my", "Burmese"}
                ,{"km", "Khmer"},{"bo", "Tibetan"},{"dv", "Dhivehi"},{"chr", "Cherokee"},{"syr", "Syriac"},{"lif", "Limbu"},{"or", "Oriya"}
                ,{"as", "Assamese"},{"co", "Corsican"},{"ie", "Interlingue"},{"kk", "Kazakh"},{"ln", "Lingala"},{"ps", "Pashto"}
                ,{"qu", "Quechua"},{"sn", "Shona"},{"tg", "Tajik"},{"tt", "Tatar"},{"to", "Tonga"},{"yo", "Yoruba"},{"mi", "Maori"}
                ,{"wo", "Wolof"},{"ab", "Abkhazian"},{"aa", "Afar"},{"ay", "Aymara"},{"ba", "Bashkir"},{"bi", "Bislama"},{"dz", "Dzongkha"}
                ,{"fj", "Fijian"},{"kl", "Greenlandic"},{"ha", "Hausa"},{"ht", "Haitian Creole"},{"ik", "Inupiak"},{"iu", "Inuktitut"}
                ,{"ks", "Kashmiri"},{"rw", "Kinyarwanda"},{"mg", "Malagasy"},{"na", "Nauru"},{"om", "Oromo"},{"rn", "Rundi"},{"sm", "Samoan"}
                ,{"sg", "Sango"},{"sa", "Sanskrit"},{"ss", "Siswant"},{"ts", "Tsonga"},{"tn", "Tswana"},{"vo", "Volapuk"},{"za", "Zhuang"}
                ,{"kha", "Khasi"},{"sco", "Scots"},{"lg", "Ganda"},{"gv", "Manx"},{"sr-ME", "Montenegrin"},{"ak", "Akan"},{"ig", "Igbo"}
                ,{"mfe", "Mauritian Creole"},{"haw", "Hawaiian"},{"ceb", "Cebuano"},{"ee", "Ewe"},{"gaa", "Ga"},{"blu", "Hmong"},{"kri", "Krio"}
                ,{"loz", "Lozi"},{"lua", "Luba-Lulua"},{"luo", "Luo (Kenya and Tanzania)"},{"new", "Newari"},{"ny", "Nyanja"},{"os", "Ossetian"}
                ,{"pam", "Pampanga"},{"nso", "Pedi"},{"raj", "Rajasthani"},{"crs", "Seselwa"},{"tum", "Tumbuka"},{"ve", "Venda"},{"war", "Waray (Philippines)"}
                ,{"nr", "Ndebele"},
                {"zzb", "Bork! Bork! Bork!"},{"zzp", "Pig Latin"},{"zzh", "Hacker"},
                {"tlh", "Klingon"},{"zze", "Elmer Fudd"},
            };
    }
}

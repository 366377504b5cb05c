/*
 * Describes one preconfigured question: a list of its texts per locale, plus an optional user
 * group and class, which the editor leaves empty when not set. The Order values fix the serialized
 * member order as translations, then user group, then class. The locale choices come from
 * LocaleOptionsProvider.
 */
using System.Runtime.Serialization;
using SolviVio.Configuration;
using System.Collections.Generic;
using CyviRel.Aino.Helpers;

namespace CyviRel.Aino.Configuration
{
    [DataContract]
    public class QuestionConfiguration
    {
        /// <summary>
        /// Required in the editor, and initialized to an empty list so a question built in code is
        /// never without a list.
        /// </summary>
        [DataMember(Name = "translations", Order = 1)]
        [JsonConfEditor(Label = "Question Translations", IsRequired = true)]
        public List<QuestionTranslation> Translations { get; set; } = new List<QuestionTranslation>();

        [DataMember(Name = "userGroup", Order = 2)]
        [JsonConfEditor(Label = "User Group", IsRequired = false, HelpText = "The User Group which is used to limit access to this question. If not specified the question is available to all users.")]
        [MFUserGroup(Required = false, AllowEmpty = true)]
        public MFIdentifier UserGroup { get; set; } = new MFIdentifier();

        [DataMember(Name = "class", Order = 3)]
        [JsonConfEditor(Label = "Class", IsRequired = false)]
        [MFClass(AllowEmpty = true)]
        public MFIdentifier Class { get; set; } = new MFIdentifier();
    }

    [DataContract]
    public class QuestionTranslation
    {
        [DataMember(Name = "text")]
        [JsonConfEditor(Label = "Question Text", IsRequired = true)]
        public string Text { get; set; }

        /// <summary>
        /// Filled from the option values that LocaleOptionsProvider supplies rather than typed
        /// freely.
        /// </summary>
        [DataMember(Name = "locale")]
        [JsonConfEditor(Label = "Locale", IsRequired = true, TypeEditor = "options")]
        [ValueOptions(typeof(LocaleOptionsProvider))]
        public string Locale { get; set; }
    }
}

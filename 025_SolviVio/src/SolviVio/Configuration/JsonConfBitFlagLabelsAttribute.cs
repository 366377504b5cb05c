using System;

namespace SolviVio.Configuration
{
    /// <summary>
    /// When applied to the <see cref="JsonConfEditorAttribute.Options" />, allows specifying
    /// custom labels/help texts when the relevant flags are off/on and using the bitflag editor.
    /// </summary>
    /// <seealso cref="System.Attribute" />
    public class JsonConfBitFlagLabelsAttribute : Attribute
    {
        /// <summary>
        /// The label to use when bit is off.
        /// </summary>
        public string OffLabel { get; set; } = "Off";

        /// <summary>
        /// The help text to use when bit is off.
        /// </summary>
        public string OffHelpText { get; set; }

        /// <summary>
        /// The label to use when bit is on.
        /// </summary>
        public string OnLabel { get; set; } = "On";

        /// <summary>
        /// The help text to use when bit is on.
        /// </summary>
        public string OnHelpText { get; set; }

        /// <summary>
        /// The string that should be prepended to the value of generated resource identifiers, followed by '.' and then
        /// 'bitOff', 'bitOffHelp' etc.
        /// </summary>
        public String ResourceIdPrefix { get; set; }
    }
}

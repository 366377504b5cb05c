/*
 * Supplies named font-size and line-height pairs for text styles, ready to be merged into a
 * component's styles with WithStyles.
 */
namespace CyviRel.AIVaultAppFramework.Dashboards
{
    public static class Typography
    {
        /// <summary>
        /// Each getter builds a new StyleDictionary on every access, so a caller that adds styles
        /// to the returned object does not change the preset for later callers.
        /// </summary>
        public static StyleDictionary Headline1
        {
            get => new StyleDictionary
            {
                { "font-size", "60px" }, { "line-height", "72px" }
            };
        }

        public static StyleDictionary Headline2
        {
            get => new StyleDictionary
            {
                { "font-size", "48px" }, { "line-height", "60px" }
            };
        }

        public static StyleDictionary Headline3
        {
            get => new StyleDictionary
            {
                { "font-size", "34px" }, { "line-height", "40px" }
            };
        }

        public static StyleDictionary Headline4
        {
            get => new StyleDictionary
            {
                { "font-size", "24px" }, { "line-height", "32px" }
            };
        }

        public static StyleDictionary Headline5
        {
            get => new StyleDictionary
            {
                { "font-size", "20px" }, { "line-height", "28px" }
            };
        }

        /// <summary>
        /// Headline6 and Body1 carry identical values, so switching between them changes no
        /// rendering.
        /// </summary>
        public static StyleDictionary Headline6
        {
            get => new StyleDictionary
            {
                { "font-size", "16px" }, { "line-height", "24px" }
            };
        }

        public static StyleDictionary Body1
        {
            get => new StyleDictionary
            {
                { "font-size", "16px" }, { "line-height", "24px" }
            };
        }

        /// <summary>
        /// Body2 is the text size the logging dashboard applies to its messages.
        /// </summary>
        public static StyleDictionary Body2
        {
            get => new StyleDictionary
            {
                { "font-size", "14px" }, { "line-height", "20px" }
            };
        }

        /// <summary>
        /// Body3 keeps Body2's 20px line height but uses a smaller 12px font.
        /// </summary>
        public static StyleDictionary Body3
        {
            get => new StyleDictionary
            {
                { "font-size", "12px" }, { "line-height", "20px" }
            };
        }
    }
}

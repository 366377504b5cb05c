namespace SolviVio.Placeholders
{
    /// <summary>
    /// Generic template settings that may apply when resolving or further parsing a placeholder.
    /// </summary>
    public class PlaceholderTemplateSettings
    {
        /// <summary>
        /// Gets or sets command providers available on the environment.
        /// </summary>
        public CommandProviders CommandProviders { get; set; }

        /// <summary>
        /// Gets or sets user session information.
        /// </summary>
        public MFilesAPI.SessionInfo UserSession { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether missing values should be hidden. Default 'true'.
        /// </summary>
        public bool HideMissingValues { get; set; }

        /// <summary>
        /// Gets or sets a model encoder. Default null.
        /// </summary>
        public IEncodingPlaceholderCommand DefaultEncoder { get; set; }

        /// <summary>
        /// Specifies the formatter used with placeholders.
        /// </summary>
        public PlaceholderFormatter Formatter { get; set; } = new PlaceholderFormatter();

        /// <summary>
        /// Specifies whether numeric digits should be grouped.
        /// </summary>
        /// <remarks>This is a shortcut to <see cref="PlaceholderFormatter.GroupNumericDigitsLegacy"/>.</remarks>
        public bool UseNumericDigitGrouping
        {
            get
            {
                // A null Formatter reads as no grouping.
                return this.Formatter?.GroupNumericDigitsLegacy ?? false;
            }
            set
            {
                // Setting the flag recreates a missing formatter instead of throwing.
                if (this.Formatter == null)
                {
                    this.Formatter = new PlaceholderFormatter();
                }
                this.Formatter.GroupNumericDigitsLegacy = value;
            }
        }

        /// <summary>
        /// Specifies whether the URL friendly parsing should be used.
        /// </summary>
        /// <remarks>If enabled, it is expected that the value is HTML encoded when creating URLs.</remarks>
        public bool UrlFriendlyParsing { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public PlaceholderTemplateSettings()
        {
            // Defaults.
            this.HideMissingValues = true;
            // These defaults differ from the type defaults for HideMissingValues and
            // UrlFriendlyParsing, so a new settings object hides missing values and uses URL
            // friendly parsing.
            this.DefaultEncoder = null;
            this.UrlFriendlyParsing = true;
        }

        /// <summary>
        /// Gets parser options corresponding to these settings.
        /// </summary>
        public PlaceholderTemplateParser.Options GetParsingOptions()
        {
            return new PlaceholderTemplateParser.Options()
            {
                UrlFriendlyPlaceholderMatching = this.UrlFriendlyParsing
            };
        }
    }
}

/*
 * Holds the dashboard's fixed palette as hex colour strings, which components such as the logging
 * dashboard renderer use when setting inline colour styles.
 */
namespace CyviRel.AIVaultAppFramework.Dashboards
{
    /// <summary>
    /// Fields are static readonly rather than const, so they cannot be used where a compile-time
    /// constant is required, such as attribute arguments or switch case labels.
    /// </summary>
    public static class Colors
    {
        /// <summary>
        /// Each family shares a name and differs by numeric suffix; the logging dashboard uses
        /// NightSky100 as its default text colour.
        /// </summary>
        public static readonly string NightSky100 = "#0A1541";
        public static readonly string NightSky80 = "#3B4467";
        public static readonly string NightSky60 = "#6C72BD";
        public static readonly string NightSky50 = "#9094A6";
        public static readonly string NightSky40 = "#9DA1B3";
        public static readonly string NightSky20 = "#CED0D9";
        public static readonly string NightSky10 = "#E6E8EC";
        public static readonly string NightSky5 = "#F3F3F6";
        public static readonly string BlueMoment100 = "#006EEF";
        /// <summary>
        /// BlueMoment100Links is a separate value from BlueMoment100, so changing one does not
        /// affect the other.
        /// </summary>
        public static readonly string BlueMoment100Links = "#0069E0";
        public static readonly string BlueMoment80 = "#338BF2";
        public static readonly string BlueMoment60 = "#66A8F5";
        public static readonly string BlueMoment40 = "#99C5F9";
        public static readonly string BlueMoment20 = "#CCE2FC";
        public static readonly string BlueMoment10 = "#E5F0FD";
        public static readonly string BlueMoment5 = "#F2F8FE";
        public static readonly string DeepBlue100 = "#001F88";
        public static readonly string DeepBlue80 = "#334CA0";
        public static readonly string DeepBlue60 = "#6679B8";
        public static readonly string DeepBlue40 = "#99A5CF";
        public static readonly string DeepBlue20 = "#CCD2E7";
        public static readonly string DeepBlue10 = "#E5E9F3";
        public static readonly string DeepBlue5 = "#F2F4F9";
        public static readonly string Evergreen100 = "#0C685D";
        public static readonly string Evergreen80 = "#3D867D";
        public static readonly string Evergreen60 = "#6DA49E";
        public static readonly string Evergreen40 = "#9EC3BE";
        public static readonly string Evergreen20 = "#CEE1DF";
        public static readonly string Evergreen10 = "#E7F0EF";
        public static readonly string Evergreen5 = "#F3F8F7";
        /// <summary>
        /// The alert colours include AlertRed, which the logging dashboard applies to the labels of
        /// targets with errors or warnings.
        /// </summary>
        public static readonly string AlertGreen = "#00AB47";
        public static readonly string AlertYellow = "#C28900";
        public static readonly string AlertRed = "#D50000";
        /// <summary>
        /// AlertBlue holds the same value as BlueMoment100 but is a distinct field.
        /// </summary>
        public static readonly string AlertBlue = "#006EEF";
        public static readonly string HighlightYellow = "#FFFFAF";
        public static readonly string Dark = "#000000";
        public static readonly string White = "#FFFFFF";
    }
}

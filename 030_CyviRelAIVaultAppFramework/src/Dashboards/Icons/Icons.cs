namespace CyviRel.AIVaultAppFramework.Dashboards.Icons
{
    /// <summary>Filenames of icons to be used in dashboards and buttons.</summary>
    /// <remarks>This is primarily to offer icons for use in defining button styles, but are not used
    /// for all icons defined by the framework.</remarks>
    public static class Icons
    {
        /// <summary>Filename for a green circle icon.</summary>
        public static readonly string CircleGreen = "circle-green.png";

        /// <summary>Filename for a red circle icon.</summary>
        public static readonly string CircleRed = "circle-red.png";

        /// <summary>Filename for a yellow circle icon.</summary>
        public static readonly string CircleYellow = "circle-yellow.png";

        /// <summary>Filename for a grey circle icon.</summary>
        public static readonly string CircleGrey = "circle-grey.png";

        /// <summary>Conflicts icon, provided by Source Control module.</summary>
        public static readonly string Conflicts = "conflicts.png";

        /// <summary>Download icon.</summary>
        public static readonly string Download = "download.png";

        /// <summary>Open Link icon.</summary>
        public static readonly string OpenLink = "openlink.png";
    }
}

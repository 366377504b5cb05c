namespace CyviRel.Synchronization.Okta
{
    ///<summary>
    /// Constants class
    ///</summary>
    class Constants
    {
        /// <summary>
        /// Group name attribute setting that denotes using the group profile name
        /// </summary>
        public const string GROUP_NAME_ATTRIBUTE = "M-Files.Profile.Name";

        /// <summary>
        /// Determine the domain mapping attempted
        /// </summary>
        public enum DOMAIN_MAPPING_TYPE
        {
            /// <summary>
            /// Selects which side of each "left:right" mapping line becomes the lookup key.
            /// </summary>
            CYVIREL_TO_OKTA,
            OKTA_TO_CYVIREL
        }

        /// <summary>
        /// Determine the level in which domain mapping is attempted
        /// </summary>
        public enum DOMAIN_MAPPING_LEVEL
        {
            /// <summary>
            /// Selects which configuration key the mapping lines are read from.
            /// </summary>
            GROUP,
            USER
        }
    }
}

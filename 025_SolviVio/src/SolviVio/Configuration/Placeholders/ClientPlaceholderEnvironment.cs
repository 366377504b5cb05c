using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Placeholders
{
    /// <summary>
    /// Represents a placeholder environment
    /// </summary>
    [DataContract]
    public class ClientPlaceholderEnvironment
    {
        /// <summary>
        /// This class defines restriction for placeholders that can be allowed.
        /// </summary>
        [DataContract]
        public class Restrictions
        {
            /// <summary>
            /// Valid strings are all native expansion dispatchers and additional custom placeholders that are part of the environment - i.e.
            /// that methods of this class returns true for.
            /// </summary>
            [DataMember(Name = "whitelist", EmitDefaultValue = false)]
            public string[] AllowedCommands { get; set; } = new string[0];

            /// <summary>
            /// Restricts any command so that only protected and otherwise hidden commands can be accessed.
            /// </summary>
            public void RestrictAll()
            {
                // An empty array hides all native commands and is still written out, unlike null.
                this.AllowedCommands = new string[0];
            }

            /// <summary>
            /// Allows all native commands.
            /// </summary>
            public void AllowAll()
            {
                // Null means no restriction; with EmitDefaultValue false the whitelist is then
                // left out of the serialized form.
                this.AllowedCommands = null;
            }
        }

        /// <summary>
        /// Names of the built-in environments.
        /// </summary>
        public static class BuiltIn
        {
            /// <summary>
            /// Name of the default environment.
            /// </summary>
            public const string Default = "default";

            /// <summary>
            /// Name of the notifications environment.
            /// </summary>
            public const string Notifications = "notificationTemplate";

            /// <summary>
            /// Name of the metadata card configuration environment.
            /// </summary>
            public const string MetadataCardConfiguration = "mdc_ObjTypeAndProperty";

            /// <summary>
            /// Custom key environments.
            /// </summary>
            public static class CK
            {
                /// <summary>
                /// A custom key environment.
                /// </summary>
                public const string AdvancedNotifications = "advancedNotifications";

                /// <summary>
                /// Name of the bar code environment.
                /// </summary>
                public const string BarCode = "barcode";

                /// <summary>
                /// Name of the Object Creator environment allowing All property value resulting from a bunch of rules.
                /// </summary>
                public const string ObjectCreatorDefaultAndRules = "objectCreator_DefaultAndRules";

                /// <summary>
                /// Name of the Object Creator environment, inspired from default all property value mechanism of CyviRel, but allowing more possibilities.
                /// </summary>
                public const string ObjectCreatorObjectPropertyAndRules = "objectCreator_ObjectPropertyAndRules";

                /// <summary>
                /// Name of the Object Creator environment for all non-all properties.
                /// </summary>
                public const string ObjectCreatorPropertyOnly = "objectCreator_PropertyOnly";
            }
        }

        /// <summary>
        /// Environment for defining a commands table for the simple level commands
        /// </summary>
        [DataMember(Name = "1", EmitDefaultValue = false)]
        public Restrictions Simple { get; set; } = new Restrictions();

        /// <summary>
        /// Environment for defining a commands table for the digit level commands
        /// </summary>
        [DataMember(Name = "2", EmitDefaultValue = false)]
        public Restrictions Digit { get; set; } = new Restrictions();

        /// <summary>
        /// Environment for defining a commands table for the curly level commands
        /// </summary>
        [DataMember(Name = "3", EmitDefaultValue = false)]
        public Restrictions Curly { get; set; } = new Restrictions();

        /// <summary>
        /// Environment for defining custom placeholders
        /// </summary>
        [DataMember(Name = "additional", EmitDefaultValue = false)]
        public List<ClientPlaceholderCommand> Custom { get; set; } = new List<ClientPlaceholderCommand>();
    }
}

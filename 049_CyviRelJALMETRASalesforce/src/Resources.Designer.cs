namespace CyviRel.JALMETRA.Salesforce {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CyviRel.JALMETRA.Salesforce.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string InvalidMapping {
            get {
                return ResourceManager.GetString("InvalidMapping", resourceCulture);
            }
        }
        
        internal static string InvalidString {
            get {
                return ResourceManager.GetString("InvalidString", resourceCulture);
            }
        }
        
        internal static string NumberPrecision {
            get {
                return ResourceManager.GetString("NumberPrecision", resourceCulture);
            }
        }
        
        internal static string PicklistInsertAndUpdateRestricted {
            get {
                return ResourceManager.GetString("PicklistInsertAndUpdateRestricted", resourceCulture);
            }
        }
        
        internal static string StringLength {
            get {
                return ResourceManager.GetString("StringLength", resourceCulture);
            }
        }
        
        internal static string UnexpectedNull {
            get {
                return ResourceManager.GetString("UnexpectedNull", resourceCulture);
            }
        }
        
        internal static string UpdateConflict {
            get {
                return ResourceManager.GetString("UpdateConflict", resourceCulture);
            }
        }
    }
}

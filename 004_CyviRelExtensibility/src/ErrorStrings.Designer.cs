namespace CyviRel.Extensibility {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class ErrorStrings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ErrorStrings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CyviRel.Extensibility.ErrorStrings", typeof(ErrorStrings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string AccessDeniedSystemAdminNeeded {
            get {
                return ResourceManager.GetString("AccessDeniedSystemAdminNeeded", resourceCulture);
            }
        }
        
        public static string Jalmetra_DataForColumnNotAvail {
            get {
                return ResourceManager.GetString("Jalmetra_DataForColumnNotAvail", resourceCulture);
            }
        }
        
        public static string FailedDeserializingCrawlerPosition {
            get {
                return ResourceManager.GetString("FailedDeserializingCrawlerPosition", resourceCulture);
            }
        }
        
        public static string GroundLink_ServiceDisconnected {
            get {
                return ResourceManager.GetString("GroundLink_ServiceDisconnected", resourceCulture);
            }
        }
    }
}

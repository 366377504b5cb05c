// The part ships without its resource accessor; this is the plainest form of the accessor the
// configuration reads (Resources.migration_default_config), over Properties/Resources.resx.
namespace CyviRel.ExternalConnectors.SmartMigration.Properties {
    
    
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("CyviRel.ExternalConnectors.SmartMigration.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static byte[] migration_default_config {
            get {
                return ((byte[])(ResourceManager.GetObject("migration_default_config")));
            }
        }
    }
}

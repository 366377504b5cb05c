/*
 * Five states, whose declaration order sets their underlying values, with InSync at 0.
 */
namespace CyviRel.NewOutlook.VaultApplication.Util.Enums
{
    public enum ConfigurationState
    {
        InSync, NotInSync, Stale, NotManaged, Invalid
    }
}

/*
 * Built-in node commands. ExtensionMethodAdminConfigurationManager passes each member's name as
 * the command string.
 */
namespace SolviVio.Configuration.AdminConfigurations
{
    public enum BuiltInDomainCommand
    {
        GetDomain,
        GetSubDomains,
        GetStatus,
        GetDashboard,
        GetConfiguration,
        SaveConfiguration,
        GetSchema,
        Validate,
        GetCommands
    }
}

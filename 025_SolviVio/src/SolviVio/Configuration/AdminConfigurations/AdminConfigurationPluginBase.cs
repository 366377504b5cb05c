/*
 * Supplies do-nothing plugin hooks. BeforeExecuteCustomCommand returns false with a null response,
 * so the manager falls through to its own command lookup. AfterGenerateSchema leaves the schema
 * unchanged.
 */
using SolviVio.Configuration.JsonEditor;

namespace SolviVio.Configuration.AdminConfigurations
{
    public abstract class AdminConfigurationPluginBase : IAdminConfigurationPlugin
    {
        public virtual bool BeforeExecuteCustomCommand(AdminConfigurationManagerBase confManager, IConfigurationRequestContext context, DomainNodeLocation nodeLocation, string commandId, string[] args, out object response)
        {
            response = null;
            return false;
        }

        public virtual void AfterGenerateSchema(AdminConfigurationManagerBase confManager, IConfigurationRequestContext context, DomainNodeLocation nodeLocation, Schema schema)
        {
        }
    }
}

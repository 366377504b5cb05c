/*
 * Implemented by types that supply admin configuration plugins.
 */
using System.Collections.Generic;

namespace SolviVio.Configuration.AdminConfigurations
{
    public interface IUsesAdminConfigurationPlugins
    {
        IEnumerable<IAdminConfigurationPlugin> GetAdminConfigurationPlugins();
    }
}

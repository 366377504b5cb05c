using CyviRelAPI;
using CyviRel.VAF.Configuration;
using System.Collections.Generic;

namespace CyviRel.VAF.Module
{
    internal interface IModuleConfigurationValidation
    {
        /// <summary>
        /// Validates all loaded modules together into one result.
        /// </summary>
        void ValidateModules(Vault vault, List<IModule> modules, ValidationResultBase validationResult);
    }
}

/*
 * Lets the module system validate several modules' configurations in one call.
 */
using MFilesAPI;
using SolviVio.Configuration;
using System.Collections.Generic;

namespace SolviVio.Module
{
    internal interface IModuleConfigurationValidation
    {
        void ValidateModules(Vault vault, List<IModule> modules, ValidationResultBase validationResult);
    }
}

/*
 * Contract for scenario configuration generators: one method checks the configuration against the
 * application context, and the other produces the CustomConfiguration to execute.
 */
using System.ComponentModel.DataAnnotations;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.Extensibility.Applications;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.JsonAdaptor;
using Newtonsoft.Json;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Common;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
    internal interface IScenarioConfigurationGenerator
    {
        void ValidateConfiguration(IApplicationContext applicationContext);

        CustomConfiguration CreateExecutableConfiguration();
    }
}
